/*
 * Stand-in for a serial port's modem-control lines (RTS, DTR, CTS, ...) on a pseudo-terminal,
 * which has none, so that setting RtsEnable or DtrEnable on an open pty does not throw.
 * Loaded with LD_PRELOAD: the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctls that a descriptor
 * refuses with ENOTTY are answered from a bit set kept for each descriptor; every other call goes
 * to the real ioctl unchanged. On a real port it changes nothing.
 * Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_FD 65536

static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && fd >= 0 && fd < MAX_FD && arg != NULL)
    {
        int *bits = arg;
        switch (request)
        {
        case TIOCMGET: *bits = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *bits; return 0;
        case TIOCMBIS: lines[fd] |= *bits; return 0;
        case TIOCMBIC: lines[fd] &= ~*bits; return 0;
        }
    }
    return rc;
}
