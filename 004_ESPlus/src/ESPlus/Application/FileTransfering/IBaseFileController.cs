namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// Base of the client-side IFileOutter and the server-side IFileController. The chat renderer
    /// only tells by it whether a controller is one of these; it calls no member of it.
    /// </summary>
    public interface IBaseFileController
    {
        /// <summary>
        /// Offers the file or folder to the accepter; projectID keys the transfer.
        /// </summary>
        void BeginSendFile(string accepterID, string fileOrDirPath, string comment, out string projectID);
    }
}
