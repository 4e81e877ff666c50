using ESBasic;
using ESPlus.FileTransceiver;

namespace TransferTasks
{
    /// <summary>
    /// The receiving end of one project: a file written to a temp file and moved into place, a
    /// stream, or a folder file by file. The receiving FileTransferManager holds one per running
    /// project and reports its events by project ID.
    /// </summary>
    internal interface TransferTask
    {
        string ProjectName { get; }

        event CbGeneric<string> FileTransCompleted;
        event CbFileTransDisruptted FileTransDisruptted;
        event CbFileSendedProgress FileTransProgress;

        FileTransferingProgress GetProgress();
        void ReceivePackage(FilePackage package);
        void AbortTransfer(FileTransDisrupttedType disrupttedType, bool canResume, string cause);

        /// <summary>
        /// True only for a folder: its resume item also records the file it stopped in.
        /// </summary>
        bool CanResume();

        /// <summary>
        /// These three fill the resume item kept when the transfer is cut off.
        /// </summary>
        string GetTempFilePath();
        string GetFilePath();
        ulong GetBytesTransferred();

        /// <summary>
        /// Called periodically; a task that received nothing since the previous call gives up.
        /// </summary>
        void MonitorTimeouts();
    }
}
