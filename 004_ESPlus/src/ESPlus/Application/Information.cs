namespace ESPlus.Application
{
    /// <summary>
    /// A whole piece of information: from whom, to whom, its type and content.
    /// </summary>
    public class Information
    {
        public Information(string sourceID, string destID, int informationType, byte[] content)
        {
            this.SourceID = sourceID;
            this.DestID = destID;
            this.InformationType = informationType;
            this.Content = content;
        }

        public string SourceID { get; private set; }

        public string DestID { get; private set; }

        public int InformationType { get; private set; }

        public byte[] Content { get; private set; }
    }
}
