/*
 * Appends a timestamped line to log.txt in the application base directory; one static lock makes
 * concurrent callers in this process write one line at a time.
 */
using System;
using System.IO;

namespace PublicClass
{
    /// <summary>
    /// 日志类：把运行信息写入程序目录下的 log.txt
    /// </summary>
    public class WriteLog
    {
        private static readonly object locker = new object();   // 串口接收线程与调用线程同时写日志，一次只写一条；

        /// <summary>
        /// 追加一条日志（日期时间 + 原文），文件不存在时创建
        /// </summary>
        /// <param name="strLog">日志内容</param>
        public static void WriteLog_s(string strLog)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            lock (locker)
            {
                // Millisecond timestamp, a space, the text and CRLF; AppendAllText creates the
                // file when it is absent.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strLog + "\r\n");
            }
        }
    }
}
