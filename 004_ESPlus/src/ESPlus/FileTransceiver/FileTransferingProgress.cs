namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// How far a transfer has got: the bytes of the project and the bytes sent or received so far.
    /// </summary>
    public class FileTransferingProgress
    {
        public FileTransferingProgress(string projectID, ulong totalSize, ulong transferedSize)
        {
            this.ProjectID = projectID;
            this.TotalSize = totalSize;
            this.TransferedSize = transferedSize;
        }

        public string ProjectID { get; }

        public ulong TotalSize { get; }

        public ulong TransferedSize { get; }
    }
}
