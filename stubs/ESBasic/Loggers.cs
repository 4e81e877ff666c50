// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.Loggers: the logger interfaces, a logger that does nothing and a file logger.

using System;
using System.IO;
using System.Text;

namespace ESBasic.Loggers
{
    public enum ErrorLevel
    {
        Standard,
        High
    }

    public interface IAgileLogger
    {
        /// <summary>
        /// Logs an exception caught at location.
        /// </summary>
        void Log(Exception ex, string location, ErrorLevel level);

        /// <summary>
        /// Logs a problem that is not an exception: its type, a description and where it was seen.
        /// </summary>
        void Log(string errorType, string msg, string location, ErrorLevel level);

        /// <summary>
        /// Logs one line of text with the time before it.
        /// </summary>
        void LogWithTime(string msg);
    }

    /// <summary>
    /// Records who connected or disconnected, from where, and what happened.
    /// </summary>
    public interface ISecurityLogger
    {
        void Log(string userID, string address, string msg, string comment);
    }

    public class EmptyAgileLogger : IAgileLogger
    {
        public void Log(Exception ex, string location, ErrorLevel level)
        {
        }

        public void Log(string errorType, string msg, string location, ErrorLevel level)
        {
        }

        public void LogWithTime(string msg)
        {
        }
    }

    /// <summary>
    /// Appends entries to a text file, each starting with the time. A relative path is taken from
    /// the program's base directory. Writing never throws: a failed write is dropped.
    /// </summary>
    public class FileAgileLogger : IAgileLogger
    {
        private static readonly object fileLocker = new object();

        private readonly string filePath;

        public FileAgileLogger(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// When set, every FileAgileLogger of the process writes to this file instead of its own.
        /// </summary>
        public static string SpecifiedLogFileName { get; set; }

        /// <summary>
        /// When the file has reached this many bytes it is renamed with a time suffix and a new file
        /// is started. Zero or less: never.
        /// </summary>
        public long MaxLength4ChangeFile { get; set; }

        public void Log(Exception ex, string location, ErrorLevel level)
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("[{0}] {1}", level, location);
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                text.AppendLine();
                text.AppendFormat("{0}: {1}", e.GetType().FullName, e.Message);
                if (e.StackTrace != null)
                {
                    text.AppendLine();
                    text.Append(e.StackTrace);
                }
            }
            this.Write(text.ToString());
        }

        public void Log(string errorType, string msg, string location, ErrorLevel level)
        {
            this.Write(string.Format("[{0}] {1} at {2}: {3}", level, errorType, location, msg));
        }

        public void LogWithTime(string msg)
        {
            this.Write(msg);
        }

        private void Write(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine;
            try
            {
                string path = this.GetFullPath();
                lock (FileAgileLogger.fileLocker)
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    this.ChangeFileIfFull(path);
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }

        private string GetFullPath()
        {
            string name = string.IsNullOrEmpty(FileAgileLogger.SpecifiedLogFileName) ? this.filePath : FileAgileLogger.SpecifiedLogFileName;
            if (Path.IsPathRooted(name))
            {
                return name;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private void ChangeFileIfFull(string path)
        {
            if (this.MaxLength4ChangeFile <= 0 || !File.Exists(path))
            {
                return;
            }
            if (new FileInfo(path).Length < this.MaxLength4ChangeFile)
            {
                return;
            }
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string start = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" + stamp);
            string moved = start + Path.GetExtension(path);
            for (int i = 1; File.Exists(moved); i++)
            {
                moved = start + "_" + i + Path.GetExtension(path);
            }
            File.Move(path, moved);
        }
    }
}
