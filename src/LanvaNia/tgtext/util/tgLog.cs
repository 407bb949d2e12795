/*
 * Appends a time-stamped line to a temp-folder log file named after the current date. Every
 * exception while writing is swallowed, so logging never throws to callers.
 */
using System;

namespace LanvaNia.tgtext.util
{
    /// <summary>
    /// 日志处理库
    /// </summary>
    class tgLog
    {
        /// <summary>
        /// 将字符串写入到当前日期的日志文件中
        /// </summary>
        static public void logWrite(String log)
        {
            try
            {
                String logFile = System.IO.Path.GetTempPath() + "TGLog" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                System.IO.File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss ") + log + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
