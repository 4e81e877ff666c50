using Messages;
using Messaging.Protocol;

namespace Dispatch2
{
    internal interface ContractFactory : SerializationBase.IRequestSender
    {
        Channels.ChannelInfo CurrentState();
        /// <summary>
        /// TBody must be a class with a parameterless constructor so it can be created while
        /// reading.
        /// </summary>
        TBody ReadMessage<TBody>(Message message) where TBody : class, new();
        Message CreateMessage<TBody>(IClientMessage request, TBody body) where TBody : class;
        /// <summary>
        /// Each overload below drops a parameter: first fragmentSize, then tag.
        /// </summary>
        Message CreateMessage<TBody>(string targetID, int messageType, TBody body, string tag, int fragmentSize) where TBody : class;
        Message CreateMessage<TBody>(string targetID, int messageType, TBody body, string tag) where TBody : class;
        Message CreateMessage<TBody>(string targetID, int messageType, TBody body) where TBody : class;
        Message SendEmpty(string targetID, int messageType);
        Message SendRequest<TContract>(string senderID, int priority, TContract contract, string receiverID) where TContract : class;
        IClientMessage EncryptPayload(IClientMessage message);
    }
}
