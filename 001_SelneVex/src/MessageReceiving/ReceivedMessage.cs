using SelneVex.Core;

namespace MessageReceiving
{
    /// <summary>
    /// What a contract read from a user: a message, or the reason the data was no valid message.
    /// </summary>
    internal class ReceivedMessage
    {
        private UserAddress userAddress;
        private IMessage message;
        private MessageInvalidType invalidType = MessageInvalidType.Valid;

        public ReceivedMessage(UserAddress userAddress, IMessage message)
        {
            this.userAddress = userAddress;
            this.message = message;
        }

        public ReceivedMessage(UserAddress userAddress, MessageInvalidType invalidType)
        {
            this.userAddress = userAddress;
            this.invalidType = invalidType;
        }

        public UserAddress UserAddress
        {
            get { return this.userAddress; }
        }

        public IMessage Message
        {
            get { return this.message; }
        }

        public MessageInvalidType InvalidType
        {
            get { return this.invalidType; }
        }
    }
}
