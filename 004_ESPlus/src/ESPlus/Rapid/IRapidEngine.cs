/*
 * Shared engine settings: the log file path, a write-only logger and a security-log flag.
 */
using ESBasic.Loggers;

namespace ESPlus.Rapid
{
    public interface IRapidEngine
    {
        string LogFilePath { get; set; }
        IAgileLogger Logger { set; }
        /// <summary>
        /// 是否记录安全相关的日志。
        /// </summary>
        bool SecurityLogEnabled { get; set; }
    }
}
