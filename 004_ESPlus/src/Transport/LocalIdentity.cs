using ESPlus.Serialization;
using Messages;
using Messaging.Packets;
using Messaging.Protocol;
using SelneVex;

namespace Transport
{
    /// <summary>
    /// Builds and reads the messages of one side: the server, or a client logged on under a login
    /// ID. Contracts travel as the message body, written by the compact serializer; an empty body
    /// stands for no contract.
    /// </summary>
    internal class LocalIdentity : Messaging.Requests.MessageSenderBase
    {
        private string loginID;
        private ClientType clientType;

        public LocalIdentity()
            : this(ResourceCipher.StringTable.Get(2232), ClientType.ServerSide)
        {
        }

        public LocalIdentity(string loginID, ClientType clientType)
        {
            this.loginID = loginID;
            this.clientType = clientType;
        }

        public string LoginID
        {
            get { return this.loginID; }
        }

        public override ChannelInfo CurrentState()
        {
            return ChannelInfo.Tcp;
        }

        public override Message SendRequest<TContract>(string senderID, int priority, TContract contract, string receiverID, int sequence)
        {
            MessagePacket header = new MessagePacket(senderID, priority, 0, receiverID, sequence);
            header.SetClientType(this.clientType);
            return this.CreateMessage<TContract>(header, contract);
        }

        public override Message CreateMessage<TBody>(IClientMessage request, TBody body)
        {
            byte[] bytes = body == null ? null : CompactPropertySerializer.Default.Serialize<TBody>(body);
            return new Message(request, bytes);
        }

        public override Message CreateMessage<TBody>(string targetID, int messageType, TBody body, string tag, int fragmentSize)
        {
            return this.SendRequest<TBody>(this.loginID, messageType, body, targetID);
        }

        public override Message CreateMessage<TBody>(string targetID, int messageType, TBody body, string tag)
        {
            return this.SendRequest<TBody>(this.loginID, messageType, body, targetID);
        }

        public override Message CreateMessage<TBody>(string targetID, int messageType, TBody body)
        {
            return this.SendRequest<TBody>(this.loginID, messageType, body, targetID);
        }

        public override Message SendEmpty(string targetID, int messageType)
        {
            return this.SendRequest<object>(this.loginID, messageType, null, targetID);
        }

        public override TBody ReadMessage<TBody>(Message message)
        {
            byte[] body = message.GetBody();
            return body.Length == 0 ? null : CompactPropertySerializer.Default.Deserialize<TBody>(body, 0);
        }

        public override TMessage CreateMessage<TMessage>(Message message)
        {
            return this.ReadMessage<TMessage>(message);
        }

        public override IClientMessage EncryptPayload(IClientMessage message)
        {
            return this.CopyMessage(message);
        }
    }
}
