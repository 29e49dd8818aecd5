/*
 * xUnit tests that drive SerialPort_m against a loopback stub: a Python script, started once per
 * test class, echoes every byte written to a temporary port path. Each test gets a fresh
 * SerialPort_m whose received text is queued in a BlockingCollection, and Reply drains that queue
 * until the expected amount of hex text arrives. Log reads only the log.txt bytes added since the
 * test began, so log assertions see just that test's messages. Dispose closes the port after every
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ComPort;
using Xunit;

// start 与 Occupy 是静态字段，测试不能并行；
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComPort.Tests
{
    /// <summary>
    /// 回环替身：启动 stubs/loopback.py，把收到的每个字节原样发回，测试结束后关闭
    /// </summary>
    public class Loopback : IDisposable
    {
        /// <summary>
        /// The process id keeps the port path distinct between test processes on one machine.
        /// </summary>
        public string PortPath = Path.Combine(Path.GetTempPath(), "comport-loop-" + Environment.ProcessId);
        private Process process;

        public Loopback()
        {
            this.process = Process.Start("python3", new[] { Path.Combine(AppContext.BaseDirectory, "loopback.py"), this.PortPath });
            // Waits up to 5 seconds for the script to create the port file; the result is ignored,
            // so a slow start surfaces later as a failed open.
            SpinWait.SpinUntil(() => File.Exists(this.PortPath), 5000);
        }

        public void Dispose()
        {
            // Kills the echo script and waits for it to exit before deleting the port file.
            this.process.Kill();
            this.process.WaitForExit();
            File.Delete(this.PortPath);
        }
    }

    /// <summary>
    /// SerialPort_m 的每项功能，经回环替身测试
    /// </summary>
    public class SerialPort_mTests : IClassFixture<Loopback>, IDisposable
    {
        private static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
        private readonly string portPath;
        private readonly SerialPort_m port = new SerialPort_m();
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
        private readonly long logStart;

        public SerialPort_mTests(Loopback loopback)
        {
            this.portPath = loopback.PortPath;
            this.port.SMDataReceived = this.replies.Add;
            // The current log length becomes the offset that Log seeks to; it is 0 when no log
            // exists yet.
            this.logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
        }

        public void Dispose()
        {
            this.port.closePort();
        }

        /// <summary>
        /// 本测试开始后写入的日志
        /// </summary>
        private string Log()
        {
            // ReadWrite sharing allows reading the file while it may still be open for appending.
            using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(this.logStart, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        }

        /// <summary>
        /// 收集回复，直到收齐 count 个字节
        /// </summary>
        private string Reply(int count)
        {
            string all = "";
            // Each byte arrives as two hex digits plus a space, so count bytes need count*3
            // characters, e.g. 3 bytes give "AA 05 0F " (9). A 3-second gap with no new chunk ends
            // the loop early and returns the shorter text.
            while (all.Length < count * 3 && this.replies.TryTake(out string one, 3000))
            {
                all += one;
            }
            return all;
        }

        /// <summary>
        /// Opens the loopback with the same settings the example program uses and asserts that it
        /// opened.
        /// </summary>
        private void OpenLoop()
        {
            this.port.SerialPort_state(this.portPath, 9600, 8, "NONE", "1", "None", 50);
            Assert.True(this.port.mserialPort.IsOpen);
        }

        [Fact]
        public void SerialPort_state_OpensWithLinesRaised_ThenClosesOnSecondCall()
        {
            // Occupy is preset to true so that the check below proves a successful open clears it.
            SerialPort_m.Occupy = true;
            this.OpenLoop();
            Assert.True(this.port.mserialPort.RtsEnable && this.port.mserialPort.DtrEnable);
            Assert.True(SerialPort_m.start);
            Assert.False(SerialPort_m.Occupy);
            Assert.Contains("串口成功开启", this.Log());

            // The same call on an already open port acts as a toggle and closes it.
            this.port.SerialPort_state(this.portPath, 9600, 8, "NONE", "1", "None", 50);
            Assert.False(this.port.mserialPort.IsOpen);
            Assert.False(SerialPort_m.start);
            Assert.Contains("串口被关闭", this.Log());

            // 再次打开后，每次接收只处理一次：收到回复后关闭，不再有处理者醒来；
            this.OpenLoop();
            Assert.True(this.port.Write(new byte[] { 0x33 }));
            Assert.Equal("33 ", this.Reply(1));
            this.port.closePort();
            // Gives any late receive handler time to write to the log before the absence check.
            Thread.Sleep(300);
            Assert.DoesNotContain("串口在握手返回时被关闭", this.Log());
        }

        [Fact]
        public void SerialPort_state_MissingPort_MapsSettingTextAndIsLoggedAsBusy()
        {
            string missing = this.portPath + "-missing";
            var cases = new (string parity, string stop, string handshake, Parity p, StopBits s, Handshake h)[]
            {
                ("ODD", "1.5", "XOnXOff", Parity.Odd, StopBits.OnePointFive, Handshake.XOnXOff),
                ("EVEN", "2", "RequestToSend", Parity.Even, StopBits.Two, Handshake.RequestToSend),
                ("Mark", "1", "RequestToSendXOnXOff", Parity.Mark, StopBits.One, Handshake.RequestToSendXOnXOff),
                ("NONE", "2", "None", Parity.None, StopBits.Two, Handshake.None),
                ("Space", "1", "XOnXOff", Parity.Space, StopBits.One, Handshake.XOnXOff),
                // 不认识的文字：校验回到 None，停止位回到 1，握手保持上一次的值；
                ("odd", "3", "xonxoff", Parity.None, StopBits.One, Handshake.XOnXOff),
            };
            foreach (var c in cases)
            {
                // The port does not exist, so opening fails, yet the assertions show each setting
                // is still mapped onto mserialPort.
                this.port.SerialPort_state(missing, 4800, 7, c.parity, c.stop, c.handshake, 50);
                Assert.Equal((c.p, c.s, c.h), (this.port.mserialPort.Parity, this.port.mserialPort.StopBits, this.port.mserialPort.Handshake));
            }
            Assert.Equal((missing, 4800, 7), (this.port.mserialPort.PortName, this.port.mserialPort.BaudRate, this.port.mserialPort.DataBits));
            Assert.False(SerialPort_m.start);
            // A failed open leaves start false and Occupy true, and logs the busy message even
            // though the port is missing rather than in use.
            Assert.True(SerialPort_m.Occupy);
            Assert.Contains("串口被占用", this.Log());
        }

        [Fact]
        public void Open_ConfirmsOpenPort_AndReportsFailure()
        {
            // SerialPort_state has not been called yet, so Open reports false and logs an error
            // line.
            Assert.False(this.port.Open());
            Assert.Contains("错误：", this.Log());

            this.OpenLoop();
            Assert.True(this.port.Open());
            Assert.Contains("串口已打开", this.Log());
        }

        [Fact]
        public void Receive_HandshakeReplyLoggedOnlyWhenAlone()
        {
            byte[] handshake = { 0xAA, 0x00, 0x4F, 0x4B, 0x35, 0x02, 0x01, 0x01, 0xCC, 0x33, 0xC3, 0x3C };
            this.OpenLoop();
            // A leading 0x05 makes this echo differ from the bare sequence; only the second, exact
            // echo should log success.
            Assert.True(this.port.Write(new byte[] { 0x05 }.Concat(handshake).ToArray()));
            Assert.Equal("05 AA 00 4F 4B 35 02 01 01 CC 33 C3 3C ", this.Reply(13));
            Assert.True(this.port.Write(handshake));
            Assert.Equal("AA 00 4F 4B 35 02 01 01 CC 33 C3 3C ", this.Reply(12));
            // serialReadString holds the hex text of the latest reply.
            Assert.Equal("AA 00 4F 4B 35 02 01 01 CC 33 C3 3C ", this.port.serialReadString);
            Assert.True(SpinWait.SpinUntil(() => this.Log().Contains("握手建立成功"), 3000));
            // Splitting on the success text gives 2 pieces exactly when it occurs once.
            Assert.Equal(2, this.Log().Split("握手建立成功").Length);
        }

        [Fact]
        public void WriteBytes_ComeBackAsHex()
        {
            this.OpenLoop();
            Assert.True(this.port.Write(new byte[] { 0xAA, 0x05, 0x0F }));
            Assert.Equal("AA 05 0F ", this.Reply(3));
        }

        [Fact]
        public void WriteBlocks_SendsClengthBytesFromCinit()
        {
            // Values 0–319 wrap through the byte cast, so the buffer holds 0x00–0xFF and then
            // 0x00–0x3F.
            byte[] data = Enumerable.Range(0, 320).Select(i => (byte)i).ToArray();
            this.OpenLoop();
            // 收缓冲里还有未读的回复时照样发送；
            Assert.True(this.port.Write(new byte[] { 0x01 }));
            // Waits until the echo of 0x01 sits unread in the receive buffer.
            Assert.True(SpinWait.SpinUntil(() => this.port.mserialPort.BytesToRead > 0, 1000));
            this.port.Write(data, 10, 300);
            // Offset 10 and length 300 send data[10] through data[309]; together with the earlier
            // 0x01, that makes 301 echoed bytes.
            string expected = "01 " + string.Concat(data.Skip(10).Take(300).Select(b => b.ToString("X2") + " "));
            Assert.Equal(expected, this.Reply(301));
        }

        [Fact]
        public void WriteString_SendsTheText()
        {
            this.OpenLoop();
            Assert.True(this.port.Write("OK5"));
            // These are the ASCII codes of "OK5".
            Assert.Equal("4F 4B 35 ", this.Reply(3));
        }

        [Fact]
        public void ClosePort_TwiceThenSendReconnects()
        {
            this.OpenLoop();
            this.port.closePort();
            // A second close on an already closed port must not throw.
            this.port.closePort();
            Assert.False(this.port.mserialPort.IsOpen);
            Assert.False(SerialPort_m.start);

            // Writing after a close reopens the port by itself, as the IsOpen check confirms.
            Assert.True(this.port.Write(new byte[] { 0x33 }));
            Assert.True(this.port.mserialPort.IsOpen);
            Assert.Equal("33 ", this.Reply(1));
        }
    }
}
