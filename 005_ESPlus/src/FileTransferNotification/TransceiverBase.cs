using ESPlus.FileTransceiver;

namespace FileTransferNotification
{
    /// <summary>
    /// The sending end of one project (a file, a stream or a folder), cut into packages for a
    /// TransferHandlerBase. Uses the same delegate types as the FileTransceiver events, so handlers
    /// written for those attach here unchanged.
    /// </summary>
    internal interface TransceiverBase
    {
        event CbFileSendedProgress FileTransProgress;
        event CbFileTransDisruptted FileTransDisruptted;
        event CbFileTransCompleted FileTransCompleted;

        /// <summary>
        /// true sends on the thread pool, false on a thread of its own.
        /// </summary>
        void StartSend(bool onThreadPool);
        void Disrupt(FileTransDisrupttedType disrupttedType, string cause);

        FileTransferingProgress CreateProgress();
        /// <summary>
        /// Called periodically; a sender that sent nothing since the previous call gives up.
        /// </summary>
        void CheckNetworkSpeed();

        bool IsSendingPaused();
        string ProjectName { get; }
        string ProjectID { get; }
        void AssignProjectId(string projectID);
        ulong TotalSize { get; }
        int GetBlockSize();
        void SetBlockSize(int blockSize);
        /// <summary>
        /// The pause in milliseconds after each package.
        /// </summary>
        int GetRetryInterval();
        void SetRetryInterval(int retryInterval);
        int GetReadBufferSize();
        void SetReadBufferSize(int readBufferSize);
    }
}
