/*
 * Sends the bytes of an open stream to one destination user as numbered packages over a transfer
 * channel, and reports progress, completion or a single disruption through events. StartSend runs
 * SendFile on a pool task or on a dedicated thread. SendFile reads the stream in read-buffer
 * chunks, splits each chunk into blockSize packages and advances sentSize. Disrupt and
 * CheckNetworkSpeed stop the loop from other threads by setting the cancelled flag. Each
 * CheckNetworkSpeed call compares sentSize with its previous sample and, if nothing moved, picks a
 * cause from the thread and read flags.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ESBasic.Helpers;
using ESBasic.Loggers;
using ESPlus.FileTransceiver;
using EmbeddedTextCodec;
namespace FileTransfer2 {
    internal class FileSender : FileTransferNotification.TransceiverBase {
        private static System.Random random = new System.Random();
        private FileHandling.TransferHandlerBase channel;
        private ESBasic.Loggers.IAgileLogger logger;
        /// <summary>
        /// Written by Disrupt and CheckNetworkSpeed on other threads and polled by the send loop
        /// between packages; volatile keeps the loop from reusing a stale value.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// Set by Disrupt or CheckNetworkSpeed, then read by SendFile after the loop to choose
        /// which disruption to raise.
        /// </summary>
        private ESPlus.FileTransceiver.FileTransDisrupttedType disruptedType;
        private string filePath;
        private System.IO.Stream fileStream;
        private string destUserID;
        private ulong totalSize;
        /// <summary>
        /// Bytes handed to the channel so far; it only grows, which CheckNetworkSpeed relies on
        /// when subtracting lastSentSize.
        /// </summary>
        private ulong sentSize;
        private bool hasReadFile;
        private bool sendThreadStarted;
        private string projectID;
        /// <summary>
        /// Payload size of one package. It must be positive, since SendFile divides by it; a zero
        /// throws inside the try and ends as an InnerError disruption.
        /// </summary>
        private int blockSize;
        /// <summary>
        /// Milliseconds to sleep after each package; zero or negative sends without pausing.
        /// </summary>
        private int sendInterval;
        /// <summary>
        /// Size of each stream read, raised to blockSize if smaller. Example: blockSize 4096 and
        /// 10000 here give two full packages and one 1808-byte package per read.
        /// </summary>
        private int currentBlockSize;
        private System.Threading.Thread sendThread;
        private string disruptedDescription;
        private bool disruptedRaised;
        private object disruptLocker;
        /// <summary>
        /// Sample of sentSize taken at the previous CheckNetworkSpeed call; checkingStarted marks
        /// that a first sample exists.
        /// </summary>
        private ulong lastSentSize;
        private bool checkingStarted;
        /// <summary>
        /// Sends totalSize bytes of the stream to destUserID; filePath only names the project.
        /// </summary>
        public FileSender(ESBasic.Loggers.IAgileLogger logger, FileHandling.TransferHandlerBase channel, string filePath, System.IO.Stream fileStream, ulong totalSize, string destUserID) {
            this.logger = logger;
            this.channel = channel;
            this.filePath = filePath;
            this.fileStream = fileStream;
            this.totalSize = totalSize;
            this.destUserID = destUserID;
            this.disruptLocker = new object();
        }
        /// <summary>
        /// The empty delegates let the class raise each event without a null check.
        /// </summary>
        public event ESPlus.FileTransceiver.CbFileSendedProgress FileTransProgress = delegate { };
        public event ESPlus.FileTransceiver.CbFileTransDisruptted FileTransDisruptted = delegate { };
        public event ESPlus.FileTransceiver.CbFileTransCompleted FileTransCompleted = delegate { };
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public bool IsSendingPaused() {
            // Nothing in this class pauses sending, so this always reports false.
            return false;
        }
        public string ProjectID {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return projectID;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public void AssignProjectId(string a) {
            projectID = a;
        }
        public string ProjectName {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return filePath;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public int GetBlockSize() {
            return blockSize;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetBlockSize(int a) {
            blockSize = a;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public int GetRetryInterval() {
            return sendInterval;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetRetryInterval(int a) {
            sendInterval = a;
        }
        public ulong TotalSize {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                // Asks FileHelper for the size of the file at filePath on each read; the send loop
                // uses the totalSize passed to the constructor instead.
                return ESBasic.Helpers.FileHelper.GetFileSize(filePath);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public int GetReadBufferSize() {
            return currentBlockSize;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetReadBufferSize(int a) {
            currentBlockSize = a;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ESPlus.FileTransceiver.FileTransferingProgress CreateProgress() {
            // Builds a snapshot from the fields without locking, so sentSize may trail the send
            // thread.
            return new ESPlus.FileTransceiver.FileTransferingProgress(projectID, totalSize, sentSize);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartSend(bool a) {
            // True runs SendFile on the thread pool; false starts a dedicated thread and keeps it
            // in sendThread.
            if (a) {
                System.Threading.Tasks.Task.Run(() => this.SendFile());
            } else {
                sendThread = new System.Threading.Thread(this.RunSendThread);
                sendThread.Start();
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RunSendThread(object state) {
            this.SendFile();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendFile() {
            // CheckNetworkSpeed reads this flag to tell a thread that never ran apart from a
            // stalled transfer.
            sendThreadStarted = true;

            try {
                byte[] readBuffer;
                byte[] blockBuffer;
                byte packageIndex;
                // The read buffer must be at least one package long, so each read yields one or
                // more full blocks unless less data remains.
                if (currentBlockSize < blockSize) {
                    currentBlockSize = blockSize;
                }
                readBuffer = new byte[currentBlockSize];
                blockBuffer = new byte[blockSize];
                packageIndex = 0;
                // Cancellation is seen only at these checks, so a WritePackage already in progress
                // finishes first.
                while (sentSize < totalSize && !cancelled) {
                    // Cannot underflow, because the loop condition guarantees sentSize is below
                    // totalSize.
                    ulong leftSize = totalSize - sentSize;
                    if (leftSize > (ulong)readBuffer.Length) {
                        ESBasic.Helpers.FileHelper.ReadFileData(fileStream, readBuffer, readBuffer.Length, 0);
                    } else {
                        // The last chunk gets a buffer of exactly the remaining length so no bytes
                        // from an earlier read are sent. Example: totalSize 25000 with a
                        // 10000-byte buffer reads 10000, 10000, then allocates 5000.
                        readBuffer = new byte[leftSize];
                        ESBasic.Helpers.FileHelper.ReadFileData(fileStream, readBuffer, (int)leftSize, 0);
                    }
                    // Set after the first read returns; if the read blocks, CheckNetworkSpeed
                    // reports ReadFileBlocked.
                    hasReadFile = true;
                    // blockCount full packages plus one shorter package of lastBlockSize bytes
                    // when the chunk is not an exact multiple.
                    int blockCount = readBuffer.Length / blockSize;
                    int lastBlockSize = readBuffer.Length % blockSize;
                    for (int i = 0; i < blockCount; i++) {
                        if (cancelled) {
                            break;
                        }
                        // The same blockBuffer array is filled for every full block and passed to
                        // each FilePackage.
                        System.Buffer.BlockCopy(readBuffer, i * blockSize, blockBuffer, 0, blockSize);
                        // sentSize grows before the write, so the progress event that follows
                        // counts this package.
                        sentSize += (ulong)blockBuffer.Length;
                        // Indexes start at 1; the byte counter wraps from 255 to 0 under C#'s
                        // default unchecked arithmetic.
                        ESPlus.FileTransceiver.FilePackage pa = new ESPlus.FileTransceiver.FilePackage(projectID, ++packageIndex, blockBuffer, ESPlus.FileTransceiver.PackageType.FileTransferingPackage);
                        channel.WritePackage(destUserID, pa);
                        FileTransProgress(this.ProjectID, totalSize, sentSize);
                        if (sendInterval > 0 && !cancelled) {
                            Thread.Sleep(sendInterval);
                        }
                    }
                    // The tail gets its own array of exact size, so its package length matches the
                    // remaining bytes.
                    if (lastBlockSize > 0 && !cancelled) {
                        byte[] lastBlock = new byte[lastBlockSize];
                        System.Buffer.BlockCopy(readBuffer, blockCount * blockSize, lastBlock, 0, lastBlockSize);
                        sentSize += (ulong)lastBlock.Length;
                        ESPlus.FileTransceiver.FilePackage ra = new ESPlus.FileTransceiver.FilePackage(projectID, ++packageIndex, lastBlock, ESPlus.FileTransceiver.PackageType.FileTransferingPackage);
                        channel.WritePackage(destUserID, ra);
                        FileTransProgress(this.ProjectID, totalSize, sentSize);
                        if (sendInterval > 0 && !cancelled) {
                            Thread.Sleep(sendInterval);
                        }
                    }
                }
                // A NetworkSpeedSlow cancel was already raised by CheckNetworkSpeed. Other cancel
                // types set through Disrupt are raised here once the loop exits.
                if (!cancelled) {
                    // Completion fires only when the loop ended without a cancel; a cancel set
                    // after the last package still leads to a disruption instead.
                    FileTransCompleted(this.ProjectID);
                } else if (disruptedType != ESPlus.FileTransceiver.FileTransDisrupttedType.NetworkSpeedSlow) {
                    this.RaiseDisrupted(disruptedType, disruptedDescription);
                }
            } catch (Exception ex) {
                // Failures from reading, writing or event handlers are logged and reported as
                // InnerError; RaiseDisrupted drops it if a disruption already fired.
                logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(6066), ErrorLevel.High);
                this.RaiseDisrupted(ESPlus.FileTransceiver.FileTransDisrupttedType.InnerError, ex.Message);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Disrupt(ESPlus.FileTransceiver.FileTransDisrupttedType type, string description) {
            // Only records the request; the send loop sees the flag at its next check and raises
            // the event after it exits.
            this.cancelled = true;
            this.disruptedType = type;
            disruptedDescription = description;
            // For this one DestCancel description the event fires at once, and SendFile's later
            // attempt is ignored by disruptedRaised.
            if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.DestCancel && description == EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(6150)) {
                RaiseDisrupted(disruptedType, disruptedDescription);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RaiseDisrupted(ESPlus.FileTransceiver.FileTransDisrupttedType type, string description) {
            // The lock and flag ensure FileTransDisruptted fires at most once, even when SendFile,
            // Disrupt and CheckNetworkSpeed all try to raise it.
            lock (disruptLocker) {
                if (!disruptedRaised) {
                    disruptedRaised = true;
                    FileTransDisruptted(this.ProjectID, type, description);
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CheckNetworkSpeed() {
            // Once cancelled, checks stop, so a stopped transfer is not reclassified.
            if (cancelled) {
                return;
            }
            if (!checkingStarted) {
                // The first call only records a baseline and never cancels.
                lastSentSize = sentSize;
                checkingStarted = true;
                return;
            }

            ulong sentDelta = sentSize - lastSentSize;
            // Any progress since the last sample resets the baseline and keeps the transfer alive.
            if (sentDelta != 0) {
                lastSentSize = sentSize;
                return;
            }
            // No bytes moved between two calls. The cause is chosen in order: thread never
            // started, first read never returned, otherwise slow network.
            cancelled = true;
            if (!sendThreadStarted) {
                disruptedType = ESPlus.FileTransceiver.FileTransDisrupttedType.SendThreadNotStarted;
                RaiseDisrupted(disruptedType, disruptedDescription);
                return;
            }
            if (!hasReadFile) {
                disruptedType = ESPlus.FileTransceiver.FileTransDisrupttedType.ReadFileBlocked;
                RaiseDisrupted(disruptedType, disruptedDescription);
                return;
            }
            // SendFile skips raising this type after its loop because it is raised here.
            disruptedType = ESPlus.FileTransceiver.FileTransDisrupttedType.NetworkSpeedSlow;
            RaiseDisrupted(disruptedType, disruptedDescription);
        }
    }
}
