/*
 * Reassembles incoming FilePackages into index order and writes them to a stream, reporting
 * progress, completion and disruption through events. Each package carries a byte index, so
 * out-of-order arrivals wait in a 256-slot buffer until the gap before them fills. Reaching
 * totalSize written bytes flushes the stream and raises completion asynchronously. MonitorTimeouts
 * is meant to be called periodically; when no package arrived since the previous call it aborts,
 * which stops ReceivePackage and later checks.
 */
using System;

using ESPlus.FileTransceiver;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using EmbeddedTextCodec;
using TransferTasks;

namespace FileTransfer
{
    class FileSender : TransferTask
    {
        private EventSafeTrigger eventTrigger;
        private IAgileLogger logger;

        /// <summary>
        /// Bytes actually written to the stream; buffered out-of-order packages are not counted
        /// until written.
        /// </summary>
        private ulong receivedLen = 0; 
        private System.IO.Stream fileStream;
        private ulong totalSize;
        private String projectID;

        private volatile bool interruptedInner = false;
        private string projectName;
        public string ProjectName
        {
            get { return projectName; }
        }

        public ulong TotalSize
        {
            get { return totalSize; }
        }

        /// <summary>
        /// Writes the project's packages to the given stream, which the caller keeps and closes.
        /// </summary>
        public FileSender(IAgileLogger logger, string projectID, System.IO.Stream stream, ulong totalSize)
        {
            this.logger = logger;
            this.projectID = projectID;
            this.projectName = projectID;
            this.fileStream = stream;
            this.totalSize = totalSize;
            // One slot per possible byte index, so a slot is reused once indices wrap past 255.
            this.filePackages = new FilePackage[byte.MaxValue + 1];
            this.eventTrigger = new EventSafeTrigger(logger, "FileSender");
        }

        public event CbFileSendedProgress FileTransProgress = delegate { };
        
        public event CbFileTransDisruptted FileTransDisruptted = delegate { };
        public event CbGeneric<string> FileTransCompleted = delegate { };

        /// <summary>
        /// Both path getters return the same embedded string.
        /// </summary>
        public string GetTempFilePath()
        {
            return EmbeddedTextLoader.ReadEmbeddedString(5948);
        }

        public string GetFilePath()
        {
            return EmbeddedTextLoader.ReadEmbeddedString(5948);
        }

        public ulong GetBytesTransferred()
        {
            return this.receivedLen;
        }

        /// <summary>
        /// Waits one second, then raises FileTransCompleted synchronously through the trigger.
        /// </summary>
        private void RemoveProjectTask()
        {
            System.Threading.Thread.Sleep(1000);
            this.eventTrigger.Action<string>(EmbeddedTextLoader.ReadEmbeddedString(5802), this.FileTransCompleted, this.projectID);
        }

        /// <summary>
        /// Starts at 0, so the first expected package has Index 1; the byte arithmetic wraps, e.g.
        /// after 255 the next expected index is (byte)256 = 0.
        /// </summary>
        private byte currentFilePackageIndex = 0;
        private int receivedFilePackageNum = 0;
        private FilePackage[] filePackages;
        public void ReceivePackage(FilePackage fp)
        {
            if (this.interruptedInner || this.fileStream == null)
            {
                return;
            }
            // Counts every arrival, including out-of-order ones, so MonitorTimeouts sees activity
            // even while nothing can be written yet.
            this.receivedFilePackageNum++; 
            byte nextIndex = (byte)(this.currentFilePackageIndex + 1);
            if (fp.Index != nextIndex)
            {
                // A later arrival with the same index overwrites the buffered one.
                this.filePackages[fp.Index] = fp;
                return;
            }

            this.SaveReceivedData(fp);
            this.currentFilePackageIndex++;
            nextIndex = (byte)(this.currentFilePackageIndex + 1);
            // Drains buffered successors: with current 3 and packages 5 and 6 buffered, arrival of
            // 4 writes 4, 5 and 6 and leaves current at 6.
            while (this.filePackages[nextIndex] != null)
            {
                FilePackage toSave = this.filePackages[nextIndex];
                this.filePackages[nextIndex] = null;
                this.SaveReceivedData(toSave);
                this.currentFilePackageIndex++;
                nextIndex = (byte)(this.currentFilePackageIndex + 1);
            }
        }

        private void SaveReceivedData(FilePackage fp)
        {
            try
            {
                fileStream.Write(fp.Data, 0, fp.Data.Length);
                // Completion below needs an exact match with totalSize; a sum that skips past it
                // never completes.
                this.receivedLen += (uint)fp.Data.Length;
                this.FileTransProgress(fp.ProjectID, this.totalSize, this.receivedLen);
                if (this.receivedLen == this.totalSize)
                {
                    fileStream.Flush();
                    // The stream is flushed before completion is signalled, so listeners see all
                    // data written.
                    this.eventTrigger.ActionAsyn<string>(EmbeddedTextLoader.ReadEmbeddedString(5802), this.FileTransCompleted, fp.ProjectID);
                }
            }
            catch (System.Exception exp)
            {
                this.logger.Log(exp, "FileReceiver.SaveReceivedData Failed!", ErrorLevel.Standard);
                this.FileTransDisruptted(this.projectID, FileTransDisrupttedType.InnerError, exp.Message);
            }
        }

        public void AbortTransfer(FileTransDisrupttedType type, bool notifyOpponent, string msg)
        {
            try
            {
                // A null stream means an abort already ran, so repeat calls return without raising
                // the event again.
                if (fileStream == null)
                {
                    return;
                }
                // Set before flushing so ReceivePackage and MonitorTimeouts stop as soon as an abort
                // begins, even if the flush throws.
                interruptedInner = true;
                fileStream.Flush();
                fileStream = null;
            }
            catch (System.Exception) { }
            // Raised even when the flush threw, because that exception is swallowed above.
            this.FileTransDisruptted(this.projectID, type, msg);
        }

        public FileTransferingProgress GetProgress()
        {
            return new FileTransferingProgress(projectID, totalSize, receivedLen);
        }

        public bool CanResume()
        {
            // Resuming is never offered; an interrupted transfer must restart.
            return false;
        }

        #region 传输速度慢导致的文献中断
        private int lastObservedCount = 0;
        private bool firstFragmentReceived = false;
        /// <summary>
        /// The first call only records a baseline. Afterwards, e.g. counts 0, then 3, then 3 again:
        /// the second call sees progress and moves the baseline, the third sees none and aborts as
        /// NetworkSpeedSlow.
        /// </summary>
        public void MonitorTimeouts()
        {
            if (interruptedInner)
            {
                return;
            }

            if (!firstFragmentReceived)
            {
                lastObservedCount = this.receivedFilePackageNum;
                firstFragmentReceived = true;
                return;
            }

            int count = this.receivedFilePackageNum - lastObservedCount;
            if (count > 0)
            {
                lastObservedCount = this.receivedFilePackageNum;
                return; 
            }

            // No package at all by the second call means the first one never came, reported as a
            // distinct timeout.
            if (this.receivedFilePackageNum == 0)
            {
                this.AbortTransfer(FileTransDisrupttedType.Timeout4FirstPackage, false, "");
                return; 
            }
            this.AbortTransfer(FileTransDisrupttedType.NetworkSpeedSlow, false, "");
        }
        #endregion
    }
}
