using System;

namespace ESPlus.Application.CustomizeInfo
{
    /// <summary>
    /// The body of a customize message: the information type and its content. A query's response
    /// carries only the content.
    /// </summary>
    public class BinaryInformationContract
    {
        public BinaryInformationContract()
        {
        }

        public BinaryInformationContract(byte[] content)
        {
            this.Content = content;
        }

        public BinaryInformationContract(int informationType, byte[] content)
        {
            this.InformationType = informationType;
            this.Content = content;
        }

        public int InformationType { get; set; }

        public byte[] Content { get; set; }
    }

    /// <summary>
    /// A client's answer to the server's question for its time.
    /// </summary>
    public class ResGetTimeContract
    {
        public ResGetTimeContract()
        {
        }

        public ResGetTimeContract(DateTime time)
        {
            this.Time = time;
        }

        public DateTime Time { get; set; }
    }
}
