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
        }
    }
}
