using ESPlus.FileTransceiver;

namespace FileTransferNotification
{
    /// <summary>
    /// Uses the same delegate types as the FileTransceiver events, so handlers written for those
    /// attach here unchanged.
    /// </summary>
    internal interface TransceiverBase
    {
        event CbFileSendedProgress FileTransProgress;
        event CbFileTransDisruptted FileTransDisruptted;
        event CbFileTransCompleted FileTransCompleted;

        void NotifyTransferState(bool finishedNormally);
        void ReportDisruption(FileTransDisrupttedType problem, string explanation);

        FileTransferingProgress GetCurrentProgress();
        void ClearNotifications();

        bool IsTransferActive();
        string ProjectName { get; }
        string ProjectID { get; }
        /// <summary>
        /// ProjectName has no setter, so it changes only through SetProjectName.
        /// </summary>
        void SetProjectName(string value);
        ulong TotalSize { get; }
        int GetRetryCount();
        void SetRetryCount(int retryCount);
        int GetBlockSize();
        void SetBlockSize(int blockSize);
        int GetPendingCount();
        void SetPendingCount(int pendingCount);
    }
}
