using System;
using Callbacks;
using ChannelContexts;
using Messages;
using Messaging;
using ResponseQueue2;
using SelneVex;
using SelneVex.Passive;

namespace Transport
{
    /// <summary>
    /// The client's request channel: messages go out through the data channel, to the receiver's
    /// P2P channel where one exists or to the server, and the answer to a query is the message of
    /// the response type with the request's message ID, taken from the response queue.
    /// </summary>
    internal class ChannelSession : Transport2.MessageChannel
    {
        private ISendThrottle responseQueue;
        private ChannelContext dataChannel;

        public ChannelSession(ISendThrottle responseQueue, ChannelContext dataChannel)
        {
            this.responseQueue = responseQueue;
            this.dataChannel = dataChannel;
        }

        public bool? Connected
        {
            get { return this.dataChannel.Connected; }
        }

        public ChannelContext GetDataChannel() { return this.dataChannel; }
        public void SetDataChannel(ChannelContext channel) { this.dataChannel = channel; }
        public ISendThrottle GetResponseQueue() { return this.responseQueue; }
        public void SetResponseQueue(ISendThrottle queue) { this.responseQueue = queue; }

        public bool IsP2PChannelExist(string destUserID)
        {
            return this.dataChannel.IsP2PChannelExist(destUserID);
        }

        public bool Send(Message message, bool flag, ActionTypeOnChannelIsBusy busyAction)
        {
            return this.dataChannel.SendMessage(message, flag, false, busyAction);
        }

        public bool SendToServer(Message message, bool flag, ActionTypeOnChannelIsBusy busyAction)
        {
            return this.dataChannel.SendMessage(message, flag, true, busyAction);
        }

        public bool SendByP2PChannel(Message message, ActionTypeOnNoP2PChannel noP2PAction, bool flag, string destUserID, ActionTypeOnChannelIsBusy busyAction)
        {
            return this.dataChannel.SendWithFallback(message, noP2PAction, flag, destUserID, busyAction);
        }

        /// <summary>
        /// Without a response type the answer has the request's own type. Throws when the request
        /// can't be sent, and a TimeoutException when no answer comes in the queue's time.
        /// </summary>
        public Message Query(Message message, int? responseType)
        {
            if (!this.Send(message, false, ActionTypeOnChannelIsBusy.Continue))
            {
                throw new Exception(GlobalConst.STR_SENDING_FAILED);
            }
            return this.responseQueue.PickupResponse(responseType ?? message.GetHeader().GetPriority(), message.GetHeader().MessageID);
        }

        public Message QueryViaServer(Message message, int? responseType)
        {
            if (!this.SendToServer(message, false, ActionTypeOnChannelIsBusy.Continue))
            {
                throw new Exception(GlobalConst.STR_SENDING_FAILED);
            }
            return this.responseQueue.PickupResponse(responseType ?? message.GetHeader().GetPriority(), message.GetHeader().MessageID);
        }

        /// <summary>
        /// The callback gets the answer, or the exception when the request can't be sent or no
        /// answer comes in time.
        /// </summary>
        public void Query(Message message, int responseType, CompletionCallback callback, object tag)
        {
            if (!this.Send(message, false, ActionTypeOnChannelIsBusy.Continue))
            {
                callback(new Exception(GlobalConst.STR_SENDING_FAILED), null, tag);
                return;
            }
            this.responseQueue.RegisterCallback(responseType, message.GetHeader().MessageID, callback, tag);
        }

        /// <summary>
        /// As the callback form of Query, but the request goes through the server even when a P2P
        /// channel exists.
        /// </summary>
        public void AwaitCallback(Message message, int responseType, CompletionCallback callback, object tag)
        {
            if (!this.SendToServer(message, false, ActionTypeOnChannelIsBusy.Continue))
            {
                callback(new Exception(GlobalConst.STR_SENDING_FAILED), null, tag);
                return;
            }
            this.responseQueue.RegisterCallback(responseType, message.GetHeader().MessageID, callback, tag);
        }
    }
}
