namespace ESPlus.Application
{
    /// <summary>
    /// One piece of a blob. The pieces of a blob share its BlobID, which the sender numbers, and
    /// are numbered from 0 by FragmentIndex; the last one has IsLast set. An empty blob travels as
    /// one last piece without data.
    /// </summary>
    public class BlobFragmentContract
    {
        public BlobFragmentContract()
        {
        }

        public BlobFragmentContract(int blobID, int informationType, int fragmentIndex, byte[] fragment, bool isLast)
        {
            this.BlobID = blobID;
            this.InformationType = informationType;
            this.FragmentIndex = fragmentIndex;
            this.Fragment = fragment;
            this.IsLast = isLast;
        }

        public int BlobID { get; set; }

        public int InformationType { get; set; }

        public int FragmentIndex { get; set; }

        public byte[] Fragment { get; set; }

        public bool IsLast { get; set; }
    }

    /// <summary>
    /// A blob sent by the rapid engine together with its tag; the pair is serialized and sent as
    /// the blob's content.
    /// </summary>
    public class BlobAndTagContract
    {
        public BlobAndTagContract()
        {
        }

        public BlobAndTagContract(byte[] message, string tag)
        {
            this.Message = message;
            this.Tag = tag;
        }

        public byte[] Message { get; set; }

        public string Tag { get; set; }
    }
}
