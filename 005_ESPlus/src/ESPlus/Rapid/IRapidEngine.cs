/*
 * Declares logging settings: a log file path, a write-only logger and a security logging switch.
 */
using ESBasic.Loggers;

namespace ESPlus.Rapid
{
    public interface IRapidEngine
    {
        string LogFilePath { get; set; }
        IAgileLogger Logger { set; }
        bool SecurityLogEnabled { get; set; }
    }
}
