/*
 * Wraps one System.IO.Ports.SerialPort. SerialPort_state acts as a toggle: it closes an open port,
 * or else configures the port from text settings and opens it, recording the outcome in the static
 * start and Occupy flags. Received bytes arrive through serialPort_DataReceived on the port's
 * event thread. They are turned into space-separated two-digit hex, stored in serialReadString and
 * passed to the SMDataReceived callback. Each Write overload calls Open first, so writing can
 * reopen a port closed since it was configured. Errors are written through WriteLog rather than
 * thrown, and several failure paths close the port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PublicClass;

namespace ComPort
{
    /// <summary>
    /// 串口操作类
    /// </summary>
    public class SerialPort_m
    {
        /// <summary>
        /// The single port object reused across every open and close cycle; settings written by
        /// SerialPort_state stay on it, so Open and the Write overloads reopen with the last
        /// configuration.
        /// </summary>
        public System.IO.Ports.SerialPort mserialPort = new System.IO.Ports.SerialPort();
        public delegate void MyInvoke(string info);  // 用于控件线程安全；
        public string serialReadString;
        public bool IsCirlce = false;
        public System.Threading.Thread Thd_Send;
        public byte[] recb;                     // 外部数据接收；
        public delegate void onSMDataReceived(string str);
        /// <summary>
        /// Set by the caller and invoked on the serial event thread with each received batch as hex
        /// text, for example "AA 05 " for bytes 0xAA, 0x05.
        /// </summary>
        public onSMDataReceived SMDataReceived;
        public List<string> cmb_port = new List<string>();
        /// <summary>
        /// Static, so shared by all instances: true after a successful open, false after a close or
        /// a failed setup; Occupy becomes true only when setup throws.
        /// </summary>
        public static bool start = false;
        public static bool Occupy = false;                      //串口是否被占用；

        /// <summary>
        /// 串口初始化(无返回值)设置一些非用户设置的参数
        /// </summary>
        /// <param name="mPortName"></param>
        /// <param name="iRate"></param>
        /// <param name="bSize"></param>
        /// <param name="m_myParity"></param>
        /// <param name="mStopBits"></param>
        /// <param name="m_Handshake"></param>
        /// <param name="iTimeout"></param>
        public void SerialPort_state(string mPortName, int iRate, int bSize, string m_myParity, string mStopBits, string m_Handshake, int iTimeout)
        {

            #region 初始化串口
            try
            {
                // On an already open port the call only closes it and returns, without applying
                // the new parameters.
                if (this.mserialPort.IsOpen)
                {
                        this.mserialPort.Close();
                        WriteLog.WriteLog_s("串口被关闭……\r\n");
                        start = false;
                }
                else
                {
                    // Matching is case-sensitive and any unmatched text keeps None, so "NONE",
                    // "ODD" and "EVEN" must be upper case while "Mark" and "Space" are mixed case;
                    // "odd" would give None.
                    System.IO.Ports.Parity m_parity = System.IO.Ports.Parity.None;
                    if (m_myParity == "NONE")
                    { m_parity = System.IO.Ports.Parity.None; }
                    else if (m_myParity == "ODD")
                    { m_parity = System.IO.Ports.Parity.Odd; }
                    else if (m_myParity == "EVEN")
                    { m_parity = System.IO.Ports.Parity.Even; }
                    else if (m_myParity == "Mark")
                    { m_parity = System.IO.Ports.Parity.Mark; }
                    else if (m_myParity == "Space")
                    { m_parity = System.IO.Ports.Parity.Space; }
                    // Any text other than "1.5" or "2" gives one stop bit.
                    System.IO.Ports.StopBits m_stopBits = System.IO.Ports.StopBits.One;
                    if (mStopBits == "1")
                    { m_stopBits = System.IO.Ports.StopBits.One; }
                    else if (mStopBits == "1.5")
                    { m_stopBits = System.IO.Ports.StopBits.OnePointFive; }
                    else if (mStopBits == "2")
                    { m_stopBits = System.IO.Ports.StopBits.Two; }

                    //写入参数
                    this.mserialPort.PortName = mPortName;
                    this.mserialPort.BaudRate = iRate;
                    this.mserialPort.DataBits = bSize;
                    this.mserialPort.Parity = m_parity;
                    this.mserialPort.StopBits = m_stopBits;
                    // If the text matches none of the four names, Handshake keeps whatever value
                    // the port object already held.
                    if (m_Handshake == "None")
                    { this.mserialPort.Handshake = System.IO.Ports.Handshake.None; }
                    else if (m_Handshake == "XOnXOff")
                    { this.mserialPort.Handshake = System.IO.Ports.Handshake.XOnXOff; }
                    else if (m_Handshake == "RequestToSend")
                    { this.mserialPort.Handshake = System.IO.Ports.Handshake.RequestToSend; }
                    else if (m_Handshake == "RequestToSendXOnXOff")
                    { this.mserialPort.Handshake = System.IO.Ports.Handshake.RequestToSendXOnXOff; }

                    // RTS and DTR are held low while the port is configured and opened, then
                    // raised once it is open.
                    this.mserialPort.RtsEnable = false;
                    this.mserialPort.DtrEnable = false;
                    // Timeouts are in milliseconds; a Read or Write that stalls longer than 50 ms
                    // throws a TimeoutException.
                    this.mserialPort.WriteTimeout = 50;
                    this.mserialPort.ReadTimeout = 50;
                    //打开串口
                    this.mserialPort.Open();
                    this.mserialPort.RtsEnable = true;
                    this.mserialPort.DtrEnable = true;

                    //绑定串口接受事件
                    this.mserialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);
                    // Removing the handler first means reopening the same object does not attach
                    // it twice, so each data event is handled once.
                    this.mserialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);
                    //一个字节一个字节的读取
                    this.mserialPort.ReceivedBytesThreshold = 1;

                    //按钮状态
                    start = true;
                    Occupy = false;
                    WriteLog.WriteLog_s("串口成功开启……\r\n");
                }
            }
            catch (Exception)
            {
                // Any exception from configuration or Open lands here and is logged as the port
                // being occupied, whatever the actual cause.
                start = false;
                Occupy = true;
                WriteLog.WriteLog_s("串口被占用……\r\n");
            }
            #endregion
        }

        /// <summary>
        /// //获取当前PC所有可用串口
        /// </summary>
        /// <returns></returns>
        public static string[] Portsname()
        {
            // Returns only names as reported by the operating system; the array is empty when no
            // ports exist.
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        #region 打开串口
        /// <summary>
        /// /打开串口
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // Returns true when the port ends up open, whether it already was or has just been
            // opened, and false with the message logged on failure; every Write overload relies on
            // this result.
            try
            {
                //检查端口是否正常打开
                if (this.mserialPort.IsOpen == true)
                {
                    start = true;
                    WriteLog.WriteLog_s("串口已打开\r\n");
                }
                else
                {
                    //并打开串口
                    this.mserialPort.Open();
                    start = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteLog.WriteLog_s("错误：" + ex.Message);
                return false;
            }
        }
        #endregion

        #region 串口建立握手协议
        /// <summary>
        /// Sends a fixed six-byte frame; the expected reply is recognised in
        /// serialPort_DataReceived. A write failure closes the port.
        /// </summary>
        private void handshake()
        {
            try
            {
                if (this.mserialPort.IsOpen)
                {
                    byte[] bin = new byte[6];
                    bin[0] = 0xAA;
                    bin[1] = 0x00;
                    bin[2] = 0xCC;
                    bin[3] = 0x33;
                    bin[4] = 0xC3;
                    bin[5] = 0x3C;
                    mserialPort.Write(bin,0,6);
                }
                else
                {
                    WriteLog.WriteLog_s("串口在发送握手时被关闭\r\n");
                }
            }
            catch (System.Exception ex)
            {
                WriteLog.WriteLog_s(ex.ToString());
                this.mserialPort.Close();
            }
        }
        #endregion

        #region 串口接收处理事件
        /// <summary>
        /// 串口接收事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReceivedBytesThreshold is 1, so the event fires on the first byte; the 100 ms
                // pause lets more of a message arrive before it is read.
                Thread.Sleep(100);
                if (this.mserialPort.IsOpen)
                {
                    try
                    {
                        // The buffer is sized to what is waiting right now; if that is zero,
                        // nothing below runs.
                        byte[] recb = new byte[this.mserialPort.BytesToRead];
                        this.mserialPort.Read(recb, 0, recb.Length);
                        // Clears the input buffer, so bytes that arrive between the Read and this
                        // call reach no later event.
                        this.mserialPort.DiscardInBuffer();

                        string recs = "";
                        if(recb.Length != 0)
                        {
                            //处理在串口端接受的数据内容
                            for (int i = 0; i < recb.Length; i++)
                            {
                                // Each byte adds two hex digits and a space, leaving a trailing
                                // space. serialReadString is reassigned on every pass and holds
                                // the full text after the loop.
                                recs = recs + recb[i].ToString("X2") + " ";
                                this.serialReadString = recs;//记录串口接收的数据；
                            }
                            /*********此处开始进行数据解析**********/
                            SMDataReceived(recs);
                            // Spaces are stripped before the comparison, so success is logged only
                            // when one whole batch equals the fixed reply text; a reply split
                            // across two events does not match.
                            if (recs.Replace(" ", "") == "AA004F4B35020101CC33C33C")
                                WriteLog.WriteLog_s("握手建立成功");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Failures in reading or in the caller's SMDataReceived callback both
                        // close the port here.
                        WriteLog.WriteLog_s(ex.Message + "出错提示");
                        this.mserialPort.Close();
                    }
                }
                else
                {
                    WriteLog.WriteLog_s("串口在握手返回时被关闭");
                }
            }
            catch (System.Exception ex)
            {
                WriteLog.WriteLog_s(ex.ToString());
                this.mserialPort.Close();
            }
        }
        #endregion

        #region 发送数据
        /// <summary>
        /// 发送数据  发送字节型数据委托
        /// </summary>
        /// <param name="writeBytes"></param>
        /// <returns></returns>
        public bool Write(byte[] writeBytes)
        {
            // Returns true once the bytes are handed to the port, and false if reopening or
            // writing fails.
            if (this.Open() == true)
            {
                try
                {
                    mserialPort.Write(writeBytes, 0, writeBytes.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    WriteLog.WriteLog_s(ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 发送字节数组 串口会将数组分割成字节
        /// </summary>
        /// <param name="writeBytes">数据</param>
        /// <param name="Cinit">起始顺序</param>
        /// <param name="Clength">字节长度</param>
        public void Write(byte[] writeBytes, int Cinit, int Clength)
        {
            // Chunking example: Clength 600 gives blockCount 2 and remainder 88. Bytes Cinit to
            // Cinit+255 are sent, then Cinit+256 to Cinit+511, then 88 bytes from Cinit+512. Any
            // length under 256 is sent in a single write.
            if (this.Open() == true)
            {
                try
                {
                    //一次最多发送256个字节(假设至少发送的数据大于256个是才会发)
                    int blockCount = Clength / 256;   //数据循环次数
                    int remainder = Clength % 256;    //循环次数内的数据
                    byte[] block;                     //一次发送的数据大小
                    int blockSize = 256;              //一次发送256个字节
                    //如果上一次串口没有发送完数据的话  不允许发送
                    if (this.mserialPort.BytesToWrite == 0)
                    {
                        if (blockCount > 0)
                        {
                            //先循环发送大于256个的数据块
                            try
                            {
                                for (int i = 0; i < blockCount; i++)
                                {
                                    block = new byte[blockSize];
                                    //将数据首尾不动的copy到新的数组中去
                                    Array.Copy(writeBytes, Cinit + i * blockSize, block, 0, blockSize);
                                    this.mserialPort.Write(block, 0, blockSize);
                                }
                                //再发送数据除去倍数后剩下的数据
                                if (remainder > 0)
                                {
                                    block = new byte[remainder];
                                    Array.Copy(writeBytes, Cinit + blockCount * blockSize, block, 0, remainder);
                                    this.mserialPort.Write(block, 0, remainder);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception part-way through leaves the earlier blocks already
                                // sent.
                                WriteLog.WriteLog_s(ex.Message);
                            }
                        }
                        //如果需要发送的数据小于256的话直接发送
                        else
                        {
                            this.mserialPort.Write(writeBytes, Cinit, Clength);
                        }
                    }
                    //如果上一次数据没发送完  则此次不允许发送
                    else
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.WriteLog_s(ex.Message);
                }
            }
        }

        /// <summary>
        /// 发送字符串数据
        /// </summary>
        /// <param name="writeStrs"></param>
        /// <returns></returns>
        public bool Write(string writeStrs)
        {
            if (this.Open() == true)
            {
                try
                {
                    // The text is encoded with the port's Encoding property. The 100 ms sleep
                    // blocks the calling thread after every string send, spacing out consecutive
                    // calls.
                    this.mserialPort.Write(writeStrs);
                    Thread.Sleep(100);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
        #endregion

        #region 关闭串口
        /// <summary>
        /// Closes the port and clears start but leaves Occupy unchanged. The DataReceived handler
        /// stays attached, which SerialPort_state's remove-then-add accounts for on reopen.
        /// </summary>
        public void closePort()
        {
            if (this.mserialPort != null)
            {
                this.mserialPort.Close();
                start = false;

            }
        }
        #endregion
    }
}
