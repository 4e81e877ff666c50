using ESPlus.Serialization;
using Messages;
using Messaging.Packets;
using Messaging.Protocol;
using SelneVex;

namespace Transport
{
    /// <summary>
    /// Builds and reads the messages of one side, the server or a client device: their headers
    /// carry its client type. A message left without receiver goes to the server. Contracts travel
    /// as the message body, written by the compact serializer; an empty body stands for no
    /// contract.
    /// </summary>
    internal class LocalIdentity : Messaging.Requests.MessageSenderBase
    {
        private ClientType clientType;

        public LocalIdentity()
            : this(ClientType.ServerSide)
        {
        }

        public LocalIdentity(ClientType clientType)
        {
            this.clientType = clientType;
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

        public override Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID, int fragmentSize)
        {
            return this.SendRequest<TBody>(sourceID, messageType, body, receiverID);
        }

        public override Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID)
        {
            return this.SendRequest<TBody>(sourceID, messageType, body, receiverID);
        }

        public override Message CreateMessage<TBody>(string sourceID, int messageType, TBody body)
        {
            return this.SendRequest<TBody>(sourceID, messageType, body);
        }

        public override Message SendEmpty(string sourceID, int messageType)
        {
            return this.SendRequest(sourceID, messageType);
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
