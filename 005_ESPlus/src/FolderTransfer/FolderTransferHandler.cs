/*
 * Receives a folder sent as a stream of packages and rebuilds it under a save folder, one child
 * file at a time. ReceivePackage creates subfolders, starts a new FileSendTask for each announced
 * file, and hands file data to whichever task is current. Progress from each child task is added
 * to a running total of finished files, so listeners see one figure for the whole folder. When a
 * child is cut off, its position is recorded so a later handler built from a ResumedProjectItem
 * can restart that file at its offset. Each received path is checked to stay inside the save
 * folder.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ESPlus.FileTransceiver;
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using ESBasic.Loggers;
using ESBasic.Network;
using ESBasic.Network.Tcp;
using ESBasic.Network.Messages;
using ESPlus.Rapid;
using ESPlus.Application.Basic;
using SelneVex;
using ESBasic.Helpers;
using ESPlus.Serialization;
using FileTransfer4;
using EmbeddedTextCodec;
using TransferTasks;

namespace FolderTransfer
{
    /// <summary>
    /// Folder-level task that holds one child file task at a time in ftm and re-raises that child's
    /// progress and disruption events under the folder's project name.
    /// </summary>
    internal class FolderTransferHandler : TransferTask
    {
        /// <summary>
        /// Root that every relative path from the sender is appended to by plain string
        /// concatenation, so joined paths depend on the separator already being on one side or the
        /// other.
        /// </summary>
        string saveFolderPath;
        public string GetFilePath()
        {
            return this.saveFolderPath;
        }

        /// <summary>
        /// Returns passedSize, which OnChildFileDisruptted sets to the size of the child file that
        /// was in progress when the transfer was cut off.
        /// </summary>
        public ulong GetDisruptedTotalSize()
        {
            return this.passedSize;
        }

        string lastFilePath;
        /// <summary>
        /// Temp file of the child interrupted last; stays null until a disruption has been seen.
        /// </summary>
        public string GetTempFilePath()
        {
            return this.lastFilePath;
        }

        public ulong GetBytesTransferred()
        {
            return this.haveBeenTransSize;
        }
        string lastReceivedFile;
        /// <summary>
        /// Path of the interrupted child with the save folder prefix removed, as needed to rebuild
        /// it on resume.
        /// </summary>
        public string GetRelativePath()
        {
            return this.lastReceivedFile;
        }
        ulong totalSize;
        /// <summary>
        /// Returns totalSize, which holds the bytes the interrupted child had received when it was
        /// cut off.
        /// </summary>
        public ulong GetDisruptedOffset()
        {
            return this.totalSize;
        }
        /// <summary>
        /// Folder-wide count of bytes received, reported in progress events and GetProgress.
        /// </summary>
        ulong haveBeenTransSize;
        ulong passedSize;
        /// <summary>
        /// Sum of the sizes of child files already finished; the base that the current child's
        /// progress is added to.
        /// </summary>
        ulong hisHavedSendSize;
        string peerID;
        private EventSafeTrigger sendSafeTrigger;

        /// <summary>
        /// Always reports that this transfer can be resumed.
        /// </summary>
        public bool CanResume()
        {
            return true;
        }


        /// <summary>
        /// Current child task; replaced on each FoldTransferingNextFile package and null until the
        /// first file is announced, unless the resume constructor set it.
        /// </summary>
        FileSendTask ftm;
        IAgileLogger logger;
        string projectName;
        ulong totalFileSize;
        public string ProjectName
        {
            get { return this.projectName; }
        }
        public ulong TotalSize
        {
            get { return this.totalFileSize; }
        }

        #region 事件

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        CbFileSendedProgress fileTransProgressHandler;
        public event CbFileSendedProgress FileTransProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.fileTransProgressHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.fileTransProgressHandler -= value; }
        }
        /// <summary>
        /// Example: a 100-byte first file at 40 bytes gives 0+40=40; at 100 it gives 100 and the
        /// base becomes 100; a second file at 20 bytes then gives 120.
        /// </summary>
        private void OnChildFileProgress(string guid, ulong totalLength, ulong sendedLength)//过程的进度变化
        {
            this.haveBeenTransSize = this.hisHavedSendSize + sendedLength;

            this.fileTransProgressHandler(this.projectName, this.totalFileSize, this.haveBeenTransSize);

            // Once the child reports its full length, its size joins the base so the next child's
            // progress starts after it.
            if (sendedLength == totalLength)
            {
                this.hisHavedSendSize += this.ftm.TotalSize;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        CbFileTransDisruptted fileTransDisrupttedHandler;
        public event CbFileTransDisruptted FileTransDisruptted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.fileTransDisrupttedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.fileTransDisrupttedHandler -= value; }
        }
        /// <summary>
        /// Takes a snapshot of the current child's position before raising the event, so the
        /// getters above can describe where to resume.
        /// </summary>
        private void OnChildFileDisruptted(string guid, FileTransDisrupttedType disrupttedType, string errInfo)
        {
            this.totalSize = this.ftm.GetBytesTransferred();
            this.passedSize = this.ftm.TotalSize;
            this.lastFilePath = this.ftm.GetTempFilePath();
            // Substring works because every child path is built as saveFolderPath followed by a
            // relative part.
            this.lastReceivedFile = this.ftm.GetFilePath().Substring(this.saveFolderPath.Length);

            this.fileTransDisrupttedHandler(this.projectName, disrupttedType, errInfo);
        }

        /// <summary>
        /// 传完成了汇报项目名
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        CbGeneric<string> fileTransCompletedHandler;
        public event CbGeneric<string> FileTransCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.fileTransCompletedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.fileTransCompletedHandler -= value; }
        }
        /// <summary>
        /// Child completion goes to completedCallback, not to FileTransCompleted; with no callback
        /// registered it does nothing.
        /// </summary>
        private void OnChildFileCompleted(string projectName)
        {
            if (this.completedCallback == null)
                return;

            this.completedCallback(projectName);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddCompletedCallback(CbGeneric<string> handler)
        {
            this.completedCallback += handler;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveCompletedCallback(CbGeneric<string> handler)
        {
            this.completedCallback -= handler;
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        CbGeneric<string> completedCallbackHandler;
        /// <summary>
        /// Synchronized accessors keep reads of the delegate from interleaving with the
        /// synchronized add and remove methods.
        /// </summary>
        CbGeneric<string> completedCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return this.completedCallbackHandler;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this.completedCallbackHandler = value;
            }
        }

        #endregion

        /// <summary>
        /// Fresh transfer: ftm stays null and progress starts at zero until the first file is
        /// announced.
        /// </summary>
        public FolderTransferHandler(IAgileLogger logger, string projectName, string saveFolderPath, ulong totalFileSize, string peerID)
        {
            this.logger = logger;
            this.projectName = projectName;
            this.totalFileSize = totalFileSize;
            this.peerID = peerID;
            this.saveFolderPath = saveFolderPath;
        }

        /// <summary>
        /// A folder cut off earlier: the files before the one it stopped in are done, and that file
        /// goes on from the bytes it had.
        /// </summary>
        public FolderTransferHandler(IAgileLogger logger, string projectName, string peerID, ResumedProjectItem resumedItem)
            : this(logger, projectName, resumedItem.LocalSavePath, resumedItem.TotalSize, peerID)
        {
            // Example: ReceivedCount 700 with DisruptedFileOffset 200 gives a base of 500 for
            // finished files, while the child continues from byte 200.
            this.haveBeenTransSize = resumedItem.ReceivedCount;
            this.hisHavedSendSize = resumedItem.ReceivedCount - resumedItem.DisruptedFileOffset;
            // The child gets DisruptedFileSize as its length and a local path rebuilt from the
            // save folder plus the stored relative path.
            ResumedProjectItem fileItem = new ResumedProjectItem(resumedItem.SenderID, resumedItem.OriginPath, resumedItem.DisruptedFileSize, resumedItem.OriginLastUpdateTime, resumedItem.TempFilePath, this.saveFolderPath + resumedItem.RelativePath, resumedItem.DisruptedFileOffset);
            this.ftm = new FileSendTask(logger, projectName, fileItem);
            this.ftm.FileTransDisruptted += this.OnChildFileDisruptted;
            this.ftm.FileTransCompleted += this.OnChildFileCompleted;
            this.ftm.FileTransProgress += this.OnChildFileProgress;
        }

        /// <summary>
        /// Dispatches on package type; any exception is logged and not rethrown, so one bad package
        /// does not stop the caller.
        /// </summary>
        public void ReceivePackage(FilePackage package)
        {
            try
            {
                if (package.PackageType == PackageType.NewChildFolder)
                {
                    string folderPath = Encoding.UTF8.GetString(package.Data);
                    // Converts the sender's separators to this platform's before the path is
                    // checked and used.
                    folderPath = folderPath.Replace(FileHelper.GetFilePathSeparatorCharOpposite(), FileHelper.GetFilePathSeparatorChar());
                    Directory.CreateDirectory(this.GetPathUnderSaveFolder(folderPath));
                }

                else if (package.PackageType == PackageType.FoldTransferingNextFile)
                {
                    // Logs when the current child is replaced before it received all its bytes;
                    // the transfer still moves on to the next file.
                    if (this.ftm != null && this.ftm.TotalSize > this.ftm.GetBytesTransferred())
                    {
                        this.logger.LogWithTime(string.Format(EmbeddedTextLoader.ReadEmbeddedString(5636), this.ftm.ProjectName));
                    }

                    FoldTransferingNextFileInfo nextFileInfo = CompactPropertySerializer.Default.Deserialize<FoldTransferingNextFileInfo>(package.Data, 0);
                    string s = nextFileInfo.RelativeFilePath.Replace(FileHelper.GetFilePathSeparatorCharOpposite(), FileHelper.GetFilePathSeparatorChar());
                    String savePath = this.GetPathUnderSaveFolder(s);
                    this.ftm = new FileSendTask(this.logger, this.projectName, savePath, nextFileInfo.FileLength, this.peerID);
                    this.ftm.FileTransDisruptted += this.OnChildFileDisruptted;
                    this.ftm.FileTransCompleted += this.OnChildFileCompleted;
                    this.ftm.FileTransProgress += this.OnChildFileProgress;
                }
                else if (package.PackageType == PackageType.FileTransferingPackage)
                {
                    // Needs a current child; before any file is announced the resulting exception
                    // ends in the catch below.
                    this.ftm.ReceivePackage(package); //交给子对象去接受文件
                }
                else
                {
                    // Any other package type is treated as the end of the folder and reported
                    // through FileTransCompleted.
                    this.fileTransCompletedHandler(this.projectName);
                }
            }
            catch (Exception err)
            {
                this.logger.Log(err, "FolderTransferHandler.ReceivePackage", ErrorLevel.Standard);
            }
        }

        /// <summary>
        /// Throws InvalidDataException, caught by ReceivePackage, when the resolved path leaves the
        /// save folder; e.g. root C:\save\ with "..\x" resolves to C:\x, which lacks the C:\save\
        /// prefix.
        /// </summary>
        private string GetPathUnderSaveFolder(string relativePath)
        {
            string combined = this.saveFolderPath + relativePath;
            // An empty path becomes "." so GetFullPath gets a valid argument, meaning the current
            // directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(this.saveFolderPath) ? "." : this.saveFolderPath);
            string full = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The second test accepts a path that resolves to the root itself, such as an empty
            // relative path.
            if (!full.StartsWith(rootPrefix, StringComparison.Ordinal) && !(full + Path.DirectorySeparatorChar).Equals(rootPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Path is outside the save folder: " + relativePath);
            }
            // Returns the unresolved concatenation, the same form OnChildFileDisruptted later
            // strips the save folder prefix from.
            return combined;
        }

        /// <summary>
        /// Snapshot of folder-wide progress, built from the same totals the progress event reports.
        /// </summary>
        public FileTransferingProgress GetProgress() //供外面进行进度查询用
        {
            FileTransferingProgress r = new FileTransferingProgress(this.projectName, this.totalFileSize, this.haveBeenTransSize);
            return r;
        }

        /// <summary>
        /// Delegates to the current child, so a child task must exist.
        /// </summary>
        public void AbortTransfer(FileTransDisrupttedType disrupttedType, bool needFeedbackEndMsg, string errInfo)
        {
            this.ftm.AbortTransfer(disrupttedType, needFeedbackEndMsg, errInfo);
        }
        /// <summary>
        /// Timeout checks apply only to the current child task.
        /// </summary>
        public void MonitorTimeouts()
        {
            this.ftm.MonitorTimeouts();
        }
    }//end FolderTransferHandler
}
