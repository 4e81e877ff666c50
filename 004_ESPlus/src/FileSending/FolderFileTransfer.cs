using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ESBasic.Loggers;
using ESPlus.FileTransceiver;
using ESPlus.Serialization;
using FileHandling;

namespace FileSending
{
    /// <summary>
    /// Sends a folder: each subfolder as a NewChildFolder package, each file as a
    /// FoldTransferingNextFile package and then its data, and a Finished package at the end. Paths
    /// are relative to the folder and start with a separator. After each file it waits until the
    /// receiver reports the file whole (ForceClose). A resumed folder skips what the receiver has
    /// and goes on in the file it stopped in.
    /// </summary>
    internal class FolderFileTransfer : FileTransferNotification.TransceiverBase
    {
        private IAgileLogger logger;
        private TransferHandlerBase packageChannel;
        private string folderPath;
        private string destUserID;
        private string resumedFileRelativePath;
        private ulong resumedFileOffset;
        private ulong totalSize;
        private ulong sentSize;
        private string projectID;
        private int blockSize;
        private int retryInterval;
        private int readBufferSize;
        private volatile bool isStopped;
        private FileTransDisrupttedType disruptedType;
        private string disruptedCause;
        private bool disruptedNotified;
        private object disruptLocker = new object();
        private AutoResetEvent fileReceived = new AutoResetEvent(false);
        private ulong lastSentSize;
        private bool speedCheckStarted;

        public event CbFileSendedProgress FileTransProgress = delegate { };

        public event CbFileTransDisruptted FileTransDisruptted = delegate { };

        public event CbFileTransCompleted FileTransCompleted = delegate { };

        public FolderFileTransfer(IAgileLogger logger, TransferHandlerBase packageChannel, string folderPath, string destUserID, string resumedFileRelativePath, ulong resumedLength, ulong resumedFileOffset)
        {
            this.logger = logger;
            this.packageChannel = packageChannel;
            this.folderPath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.destUserID = destUserID;
            this.resumedFileRelativePath = resumedFileRelativePath;
            this.sentSize = resumedLength;
            this.resumedFileOffset = resumedFileOffset;
            this.totalSize = (ulong)new DirectoryInfo(this.folderPath).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        public string ProjectID
        {
            get { return this.projectID; }
        }

        public string ProjectName
        {
            get { return Path.GetFileName(this.folderPath); }
        }

        public ulong TotalSize
        {
            get { return this.totalSize; }
        }

        public void AssignProjectId(string projectID)
        {
            this.projectID = projectID;
        }

        public int GetBlockSize()
        {
            return this.blockSize;
        }

        public void SetBlockSize(int blockSize)
        {
            this.blockSize = blockSize;
        }

        public int GetRetryInterval()
        {
            return this.retryInterval;
        }

        public void SetRetryInterval(int retryInterval)
        {
            this.retryInterval = retryInterval;
        }

        public int GetReadBufferSize()
        {
            return this.readBufferSize;
        }

        public void SetReadBufferSize(int readBufferSize)
        {
            this.readBufferSize = readBufferSize;
        }

        public bool IsSendingPaused()
        {
            return false;
        }

        public FileTransferingProgress CreateProgress()
        {
            return new FileTransferingProgress(this.projectID, this.totalSize, this.sentSize);
        }

        /// <summary>
        /// The receiver has the file just sent whole: the next one may go.
        /// </summary>
        public void ForceClose()
        {
            this.fileReceived.Set();
        }

        public void StartSend(bool onThreadPool)
        {
            if (onThreadPool)
            {
                Task.Run(new Action(this.SendFolder));
                return;
            }
            new Thread(new ThreadStart(this.SendFolder)).Start();
        }

        private void SendFolder()
        {
            try
            {
                bool skipping = !string.IsNullOrEmpty(this.resumedFileRelativePath);
                foreach (string path in this.GetEntries(this.folderPath))
                {
                    if (this.isStopped)
                    {
                        break;
                    }
                    string relativePath = path.Substring(this.folderPath.Length);
                    if (Directory.Exists(path))
                    {
                        if (!skipping)
                        {
                            this.Send(PackageType.NewChildFolder, Encoding.UTF8.GetBytes(relativePath));
                        }
                        continue;
                    }

                    ulong offset = 0;
                    if (skipping)
                    {
                        if (this.ToLocalPath(relativePath) != this.ToLocalPath(this.resumedFileRelativePath))
                        {
                            continue;
                        }
                        skipping = false;
                        offset = this.resumedFileOffset;
                    }
                    else
                    {
                        FoldTransferingNextFileInfo info = new FoldTransferingNextFileInfo { RelativeFilePath = relativePath, FileLength = (ulong)new FileInfo(path).Length };
                        this.Send(PackageType.FoldTransferingNextFile, CompactPropertySerializer.Default.Serialize<FoldTransferingNextFileInfo>(info));
                    }

                    // An empty file has no data, so the receiver never reports it whole.
                    if (this.SendFile(path, offset) > 0)
                    {
                        while (!this.isStopped && !this.fileReceived.WaitOne(100))
                        {
                        }
                    }
                }

                if (!this.isStopped)
                {
                    this.Send(PackageType.Finished, new byte[0]);
                    this.FileTransCompleted(this.projectID);
                }
                else if (this.disruptedType != FileTransDisrupttedType.NetworkSpeedSlow)
                {
                    this.RaiseDisrupted(this.disruptedType, this.disruptedCause);
                }
            }
            catch (Exception ee)
            {
                this.logger.Log(ee, "FolderFileTransfer.SendFolder", ErrorLevel.High);
                this.RaiseDisrupted(FileTransDisrupttedType.InnerError, ee.Message);
            }
        }

        /// <summary>
        /// Each subfolder comes before what it holds.
        /// </summary>
        private IEnumerable<string> GetEntries(string folder)
        {
            foreach (string subFolder in Directory.GetDirectories(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                yield return subFolder;
                foreach (string entry in this.GetEntries(subFolder))
                {
                    yield return entry;
                }
            }
            foreach (string file in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                yield return file;
            }
        }

        private string ToLocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Sends the file's data from offset on, numbering its packages from 1; returns the bytes
        /// sent.
        /// </summary>
        private ulong SendFile(string path, ulong offset)
        {
            ulong sent = 0;
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.Seek((long)offset, SeekOrigin.Begin);
                byte packageIndex = 0;
                byte[] block = new byte[this.blockSize];
                int count;
                while (!this.isStopped && (count = fileStream.Read(block, 0, block.Length)) > 0)
                {
                    byte[] data = new byte[count];
                    Buffer.BlockCopy(block, 0, data, 0, count);
                    this.sentSize += (ulong)count;
                    sent += (ulong)count;
                    int waitCount = 0;
                    while (this.packageChannel.GetPendingCount() >= 3 && waitCount < 200)
                    {
                        waitCount++;
                        Thread.Sleep(5);
                    }
                    this.packageChannel.WritePackage(this.destUserID, new FilePackage(this.projectID, ++packageIndex, data, PackageType.FileTransferingPackage));
                    this.FileTransProgress(this.projectID, this.totalSize, this.sentSize);
                    if (this.retryInterval > 0 && !this.isStopped)
                    {
                        Thread.Sleep(this.retryInterval);
                    }
                }
            }
            return sent;
        }

        private void Send(PackageType packageType, byte[] data)
        {
            this.packageChannel.WritePackage(this.destUserID, new FilePackage(this.projectID, 0, data, packageType));
        }

        public void Disrupt(FileTransDisrupttedType disrupttedType, string cause)
        {
            this.isStopped = true;
            this.disruptedType = disrupttedType;
            this.disruptedCause = cause;
        }

        private void RaiseDisrupted(FileTransDisrupttedType disrupttedType, string cause)
        {
            lock (this.disruptLocker)
            {
                if (this.disruptedNotified)
                {
                    return;
                }
                this.disruptedNotified = true;
                this.FileTransDisruptted(this.projectID, disrupttedType, cause);
            }
        }

        public void CheckNetworkSpeed()
        {
            if (this.isStopped)
            {
                return;
            }
            if (!this.speedCheckStarted)
            {
                this.lastSentSize = this.sentSize;
                this.speedCheckStarted = true;
                return;
            }
            if (this.sentSize != this.lastSentSize)
            {
                this.lastSentSize = this.sentSize;
                return;
            }
            this.isStopped = true;
            this.disruptedType = FileTransDisrupttedType.NetworkSpeedSlow;
            this.RaiseDisrupted(this.disruptedType, this.disruptedCause);
        }
    }
}
