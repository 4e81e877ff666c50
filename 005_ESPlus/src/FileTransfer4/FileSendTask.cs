/*
 * Receives a file as numbered packages and writes them in order to a temp file, moving it to the
 * save path when the counted bytes reach the total size. ReceivePackage writes a package whose
 * one-byte index follows the last written one and parks any other package in a 256-slot cache,
 * draining cached successors after each write. WriteToFile keeps the byte count, raises progress
 * and, at the end, closes the stream and raises completion without waiting. MonitorTimeouts,
 * called repeatedly, aborts the task when no package arrived between two calls, and AbortTransfer
 * closes the stream and reports the disruption.
 */
using System;
using System.Threading;
using ESPlus.FileTransceiver;
using ESBasic;
using ESBasic.Helpers;
using System.IO;
using ESBasic.Loggers;
using EmbeddedTextCodec;
using TransferTasks;


namespace FileTransfer4
{
    /// <summary>
    /// 可以向内部写文件
    /// </summary>
    class FileSendTask : TransferTask
    {
        /// <summary>
        /// 用于触发事件
        /// </summary>
        private EventSafeTrigger eventTrigger;
        private IAgileLogger logger;
        private string desPath;
        private string tmpPath;
        /// <summary>
        /// Bytes written to the temp file so far; a resumed task starts from the resume item's
        /// count, and completion is detected by exact equality with totalSize.
        /// </summary>
        private ulong innerPosition = 0;
        private FileStream fStream;
        private ulong totalSize;
        private string downloadGuid;
        /// <summary>
        /// Set on abort and on completion; once set, ReceivePackage and MonitorTimeouts return
        /// without doing anything.
        /// </summary>
        private volatile bool isCanceled = false;

        private string projectName;
        public string ProjectName { get { return projectName; } }

        public string GetFilePath()
        {
            return this.desPath;
        }
        public string GetTempFilePath()
        {
            return this.tmpPath;
        }
        public ulong GetBytesTransferred()
        {
            return this.innerPosition;
        }

        public bool CanResume()
        {
            // Always false, whichever constructor was used.
            return false;
        }

        public ulong TotalSize {get{ return this.totalSize;}}

        /// <summary>
        /// A new file: the packages go to a temp file in tempFolder, named after the project, which
        /// is moved to savePath once the last byte is written.
        /// </summary>
        public FileSendTask(IAgileLogger logger, string projectID, string savePath, ulong totalSize, string tempFolder)
        {
            this.logger = logger;
            this.projectName = projectID;
            this.downloadGuid = projectID;
            this.desPath = savePath;
            this.totalSize = totalSize;
            // The temp name depends only on the project ID, and FileMode.Create below truncates
            // any file already there, so a new task always starts from zero bytes.
            this.tmpPath = Path.Combine(tempFolder, projectID + ".tmp");
            this.eventTrigger = new EventSafeTrigger(logger, "FileSendTask");
            Directory.CreateDirectory(tempFolder);
            string saveFolder = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(saveFolder))
            {
                Directory.CreateDirectory(saveFolder);
            }
            this.fStream = new FileStream(this.tmpPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        /// <summary>
        /// A file cut off earlier: its temp file goes on from the bytes the resume item counts.
        /// </summary>
        public FileSendTask(IAgileLogger logger, string projectID, ResumedProjectItem resumedItem)
        {
            this.logger = logger;
            this.projectName = projectID;
            this.downloadGuid = projectID;
            this.desPath = resumedItem.LocalSavePath;
            this.tmpPath = resumedItem.TempFilePath;
            this.totalSize = resumedItem.TotalSize;
            this.innerPosition = resumedItem.ReceivedCount;
            this.eventTrigger = new EventSafeTrigger(logger, "FileSendTask");
            this.fStream = new FileStream(this.tmpPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            // Truncating to the received count drops bytes past what the resume item counts, and
            // seeking to the end makes writes continue from there; e.g. a count of 4096 on a
            // 5000-byte temp file leaves 4096 bytes and appends from offset 4096.
            this.fStream.SetLength((long)this.innerPosition);
            this.fStream.Seek(0, SeekOrigin.End);
        }

        #region 事件

        /// <summary>
        /// 当文件发送或接收进度发生变化时
        /// </summary>
        public event CbFileSendedProgress FileTransProgress;

        /// <summary>
        /// 在文件传输过程中发生故障，则触发该事件。
        /// </summary>
        public event CbFileTransDisruptted FileTransDisruptted;


        /// <summary>
        /// 某个文件传输完成，则触发该事件，参数为项目ID
        /// </summary>
        public event CbGeneric<string> FileTransCompleted;

        private void FireTransferingCompleted()
        {
            Thread.Sleep(1000);
            this.eventTrigger.Action<string>(EmbeddedTextLoader.ReadEmbeddedString(5802), this.FileTransCompleted, this.downloadGuid);
        }

        #endregion

        #region 接收数据包

        /// <summary>
        /// Counts every package passed to ReceivePackage while the stream is open, in order or not;
        /// MonitorTimeouts compares it between calls.
        /// </summary>
        private int interReceivedCount = 0;
        /// <summary>
        /// Index of the last package written; starting at 0 means the first package written is the
        /// one with index 1.
        /// </summary>
        private byte current = 0;
        /// <summary>
        /// One slot per possible byte index, so a parked package is looked up directly by its index
        /// and its slot is cleared once it is written.
        /// </summary>
        private FilePackage[] fileCache = new FilePackage[byte.MaxValue + 1];

        public void ReceivePackage(FilePackage package)
        {
          
            if (this.isCanceled || this.fStream == null)
            {
                return;
            }

            this.interReceivedCount++;
            // The byte cast wraps, so after index 255 the next expected index is 0.
            byte next = (byte)(this.current + 1);
            if (package.Index == next)
            {
                WriteToFile(package);
                this.current++;
                next = (byte)(this.current + 1);
                // Drains consecutive parked packages; e.g. with 3 and 4 parked and current 1,
                // writing 2 then writes 3 and 4 and stops at empty slot 5 with current 4.
                while (this.fileCache[next] != null)
                {
                    FilePackage cached = this.fileCache[next];
                    this.fileCache[next] = null;
                    WriteToFile(cached);
                    this.current++;
                    next = (byte)(this.current + 1);
                }
                return;
            }
            else
            {
                // An out-of-order package replaces whatever is in its slot and waits until every
                // index before it has been written.
                this.fileCache[package.Index] = package;
            }


        }

        private void WriteToFile(FilePackage info)
        {
            try
            {
                this.fStream.Write(info.Data, 0, info.Data.Length);
                this.innerPosition += (uint)info.Data.Length;
                this.FileTransProgress(info.ProjectID, this.totalSize, this.innerPosition);

                // On an exact match the stream is closed and nulled and isCanceled is set, so
                // later packages and timeout checks are ignored.
                if (this.innerPosition == this.totalSize)
                {
                    this.fStream.Flush();
                    this.fStream.Close();
                    this.fStream = null;
                    this.isCanceled = true;
                    // If a file already exists at the save path, the temp file stays where it is
                    // and completion is still raised.
                    if (!File.Exists(this.desPath))
                    {
                        File.Move(this.tmpPath, this.desPath);
                    }
                    this.eventTrigger.ActionAsyn<string>(EmbeddedTextLoader.ReadEmbeddedString(5802), this.FileTransCompleted, info.ProjectID);
                }
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, "服务器端接收客户端的数据包写入到文件时出现异常", ErrorLevel.Standard);
                // A write failure is logged and reported as InnerError with the exception message;
                // the stream is left open.
                this.FileTransDisruptted(this.downloadGuid, FileTransDisrupttedType.InnerError, ex.Message);
            }
        }

        /// <summary>
        /// 如果上传操作没有正常完成，而将这个任务取消，则会触发这个方法。
        /// </summary>
        /// <param name="type"></param>
        /// <param name="canResume"></param>
        /// <param name="reason"></param>
        public void AbortTransfer(FileTransDisrupttedType type, bool canResume, string reason)
        {
            try
            {
                // A null stream means the task already completed or was aborted, so a later abort
                // returns without raising FileTransDisruptted.
                if (this.fStream == null)
                {
                    return;
                }

                this.isCanceled = true;
                this.fStream.Flush();
                this.fStream.Close();
                this.fStream = null;
                if (canResume)
                {
                    File.Delete(this.tmpPath);
                }
            }
            catch (Exception)
            {
            }

            // Raised even when flushing or closing threw, because that exception is swallowed
            // above.
            this.FileTransDisruptted(this.downloadGuid, type, reason);
         
        }

        #endregion
      

        /// <summary>
        /// 获取当前的传输进度。
        /// </summary>
        /// <returns></returns>
        public FileTransferingProgress GetProgress()
        {
            // A snapshot of the ID, total size and bytes written at the time of the call.
            return new FileTransferingProgress(this.downloadGuid, this.totalSize, this.innerPosition);
        }

        #region 检查网络慢

        public void MonitorTimeouts()
        {
            if (this.isCanceled)
            {
                return;
            }

            // The first call only records a baseline, so an abort needs at least two calls with no
            // package in between.
            if (!this.haveCheckedOnce)
            {
                this.lastTimeCheckServerSidePosition = this.interReceivedCount;
                this.haveCheckedOnce = true;
                return;
            }

            // E.g. a count of 40 at the last check and 40 now gives 0, which falls through to an
            // abort; 43 gives 3 and just moves the baseline.
            int delCount = this.interReceivedCount - this.lastTimeCheckServerSidePosition;
            if (delCount > 0)
            {
                this.lastTimeCheckServerSidePosition = this.interReceivedCount;
                return;
            }

            // No package at all since the task began is reported separately from a transfer that
            // started and then stalled.
            if (this.interReceivedCount == 0)
            {
                AbortTransfer(FileTransDisrupttedType.Timeout4FirstPackage, false, "");
                return;
            }

            AbortTransfer(FileTransDisrupttedType.NetworkSpeedSlow, false, "");
        }

        private int lastTimeCheckServerSidePosition = 0;
        private bool haveCheckedOnce = false;
        #endregion
    }
}
