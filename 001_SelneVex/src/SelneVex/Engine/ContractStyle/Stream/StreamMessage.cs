using SelneVex.Core;

namespace SelneVex.Engine.ContractStyle.Stream
{
    /// <summary>
    /// A received stream message: its header and its body, which starts at BodyOffset (null when the body is empty).
    /// </summary>
    public class StreamMessage : IMessage
    {
        private IStreamMessageHeader header;
        private byte[] body;
        private int bodyOffset;
        private UserAddress userAddress;

        public StreamMessage(IStreamMessageHeader header, byte[] body, int bodyOffset, UserAddress userAddress)
        {
            this.header = header;
            this.body = body;
            this.bodyOffset = bodyOffset;
            this.userAddress = userAddress;
        }

        public IMessageHeader Header
        {
            get { return this.header; }
        }

        public byte[] Body
        {
            get { return this.body; }
        }

        public int BodyOffset
        {
            get { return this.bodyOffset; }
        }

        public UserAddress UserAddress
        {
            get { return this.userAddress; }
        }
    }
}
