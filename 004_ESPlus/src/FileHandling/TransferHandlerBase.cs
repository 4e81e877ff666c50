/*
 * Accepts file packages per project ID and reports a pending count.
 */
using ESPlus.FileTransceiver;

namespace FileHandling
{
    internal interface TransferHandlerBase
    {
        void WritePackage(string projectID, FilePackage package);
        int GetPendingCount();
    }
}
