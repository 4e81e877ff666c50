/*
 * Declares a message factory that also carries the inherited request-sending contract. It reads
 * typed bodies out of messages and builds messages either from a client request or from a sender
 * ID, a message type and a body. It can also encrypt a client message's payload, and CurrentState
 * exposes channel information.
 */
using Messages;
using Messaging.Protocol;

namespace Dispatch2
{
    internal interface ContractFactory : SerializationBase.IRequestSender
    {
        Channels.ChannelInfo CurrentState();
        /// <summary>
        /// Because of the new() constraint, an implementation can construct the body type itself
        /// while reading.
        /// </summary>
        TBody ReadMessage<TBody>(Message message) where TBody : class, new();
        Message CreateMessage<TBody>(IClientMessage request, TBody body) where TBody : class;
        /// <summary>
        /// Each overload below drops a parameter: first fragmentSize, then receiverID (the server
        /// when left out).
        /// </summary>
        Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID, int fragmentSize) where TBody : class;
        Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID) where TBody : class;
        Message CreateMessage<TBody>(string sourceID, int messageType, TBody body) where TBody : class;
        Message SendEmpty(string sourceID, int messageType);
        Message SendRequest<TContract>(string senderID, int priority, TContract contract, string receiverID) where TContract : class;
        IClientMessage EncryptPayload(IClientMessage message);
    }
}
