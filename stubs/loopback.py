#!/usr/bin/env python3
# Stand-in for the robot's serial controller board: a loopback plug on a pseudo-terminal.
# Usage: python3 stubs/loopback.py PATH
# Opens a pty, links its slave at PATH and sends back every byte it receives until it is ended.
# It holds the slave open itself, so that the port can be closed and opened again.
import os
import pty
import signal
import sys
import tty

master, slave = pty.openpty()
tty.setraw(slave)
path = sys.argv[1]
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    while True:
        os.write(master, os.read(master, 4096))
finally:
    os.remove(path)
