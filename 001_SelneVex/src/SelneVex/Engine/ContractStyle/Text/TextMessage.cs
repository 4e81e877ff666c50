using SelneVex.Core;

namespace SelneVex.Engine.ContractStyle.Text
{
    /// <summary>
    /// A received text message, start and end tokens included.
    /// </summary>
    public class TextMessage : IMessage
    {
        private IMessageHeader header;
        private string text;
        private UserAddress userAddress;

        public TextMessage(IMessageHeader header, string text, UserAddress userAddress)
        {
            this.header = header;
            this.text = text;
            this.userAddress = userAddress;
        }

        public IMessageHeader Header
        {
            get { return this.header; }
        }

        public string Text
        {
            get { return this.text; }
        }

        public UserAddress UserAddress
        {
            get { return this.userAddress; }
        }
    }
}
