using System;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// The receiver's answer to a file offer. An accept that goes on from a cut-off transfer
    /// carries how far the receiver got: the bytes of the project, and for a folder the file it
    /// stopped in (relative to the folder) and that file's bytes.
    /// </summary>
    [Serializable]
    public class RejectOrAcceptFileContract
    {
        public RejectOrAcceptFileContract()
        {
        }

        public RejectOrAcceptFileContract(string projectID, bool agree, ulong receivedCount, string disrupttedFileRelativePath)
        {
            this.ProjectID = projectID;
            this.Agree = agree;
            this.ReceivedCount = receivedCount;
            this.DisrupttedFileRelativePath = disrupttedFileRelativePath;
        }

        public string ProjectID { get; set; }

        public bool Agree { get; set; }

        public ulong ReceivedCount { get; set; }

        public string DisrupttedFileRelativePath { get; set; }

        public ulong DisrupttedFileReceivedCount { get; set; }
    }
}
