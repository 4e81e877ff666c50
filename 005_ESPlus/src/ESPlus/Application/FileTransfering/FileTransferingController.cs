/*
 * Declares the callback signature for an incoming file request, carrying the project ID, sender,
 * file name, total size, a resume item and a comment.
 */
namespace ESPlus.Application.FileTransfering
{
    using ESBasic;
    using ESBasic.Loggers;
    using ESPlus.Rapid;
    using ESPlus.FileTransceiver;
    using ESBasic.Security;
    using ESPlus.Application.Basic.Server;
    using ESPlus.Application.P2P;
    using ESPlus.Application.Contacts.Server;

    public delegate void CbFileRequestReceived(string projectID, string senderID, string fileName, ulong totalSize, ResumedProjectItem resumedFileItem, string comment);
}
