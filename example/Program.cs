/*
 * Console example that opens the serial port named by the first argument at 9600 baud, sends each
 * standard-input line through it, and prints every reply via the SMDataReceived callback.
 */
using System;
using System.Threading;
using ComPort;

namespace ComPortExample
{
    /// <summary>
    /// 示例：打开第一个参数指定的串口，逐行发送标准输入，并打印每条回复
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            //列出本机所有可用串口
            Console.WriteLine("可用串口：" + string.Join(" ", SerialPort_m.Portsname()));
            SerialPort_m port = new SerialPort_m();
            port.SMDataReceived = Console.WriteLine;
            port.SerialPort_state(args[0], 9600, 8, "NONE", "1", "None", 50);
            // start is read through the type, so it is shared state; when the open fails the
            // program exits with code 1.
            if (SerialPort_m.start == false)
            {
                Console.WriteLine("串口 " + args[0] + " 未能打开");
                return 1;
            }
            string line;
            // ReadLine returns null at end of input, which ends the send loop.
            while ((line = Console.ReadLine()) != null)
            {
                port.Write(line);
            }
            //等待最后一条回复
            Thread.Sleep(500);
            port.closePort();
            return 0;
        }
    }
}
