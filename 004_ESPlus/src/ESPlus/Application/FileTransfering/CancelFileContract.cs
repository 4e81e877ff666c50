using System;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// One side of a transfer stops it: by choice, or (InnerError) because it failed.
    /// </summary>
    [Serializable]
    public class CancelFileContract
    {
        public CancelFileContract()
        {
        }

        public CancelFileContract(string projectID, bool innerError, string cause)
        {
            this.ProjectID = projectID;
            this.InnerError = innerError;
            this.Cause = cause;
        }

        public string ProjectID { get; set; }

        public bool InnerError { get; set; }

        public string Cause { get; set; }
    }
}
