/*
 * Dispatches incoming custom messages to a handling path chosen by the header's message type.
 * Plain information is decoded and passed to the customize handler. Blob fragments go through a
 * fragment router until a whole item comes back, which then goes to the handler, to
 * MessageReceived subscribers, or to the outbound channel's blob cache. Information that needs
 * acknowledgement gets an Ack sent first, requests get a Response sent on the sender channel, and
 * client time requests get a reply message returned to the caller. The factory, type room,
 * handler, sender and tracker are set through setters and must be set before messages arrive.
 */
using System;
using SelneVex;
using ESPlus.Serialization;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using MessageProcessing;
using MessageRouting;
using ChannelMessages;
using Channels2;
using OutboundChannels;
using PacketMessages;
using MessageHeaders;
using Contracts;
namespace SelneVex.Client
{
    /*
     * 处理通讯实体发上来的自定义消息
     */ 
    internal class CustomizeMessageHandler : HandlerBase
    {
        /// <summary>
        /// Receives each blob fragment together with the sender and destination user IDs, and is
        /// shared by both blob branches; the caller acts only when it returns an Information.
        /// </summary>
        private MessageRouter fragmentUnZip;

        private event ESBasic.CbGeneric<string, int, byte[], string> messageReceived;
        internal event ESBasic.CbGeneric<string, int, byte[], string> MessageReceived
        {
            // Lock-free subscribe reads the current delegate, builds the combined one, and retries
            // if another thread changed the field between the read and the CompareExchange, so
            // concurrent add and remove calls lose no subscriber.
            add
            {
                ESBasic.CbGeneric<string, int, byte[], string> temp;
                do
                {
                    temp = this.messageReceived;
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.messageReceived, temp + value, temp) != temp);
            }
            // Uses the same retry loop as add; removing a handler that was never added leaves the
            // delegate unchanged.
            remove
            {
                ESBasic.CbGeneric<string, int, byte[], string> temp;
                do
                {
                    temp = this.messageReceived;
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.messageReceived, temp - value, temp) != temp);
            }

        }

        private MessageFactory messageFactory;
        public MessageFactory MessageFactory
        {
            set { this.messageFactory = value; }
        }

        private CustomizeMessageTypeRoom messageTypeRoom;
        public CustomizeMessageTypeRoom MessageTypes
        {
            get { return this.messageTypeRoom; }
            set { this.messageTypeRoom = value; }
        }

        private ESPlus.Application.CustomizeInfo.ICustomizeHandler iCustomizeHandler;
        public ESPlus.Application.CustomizeInfo.ICustomizeHandler CustomizeHandler
        {
            set { this.iCustomizeHandler = value; }
        }

        private MessageSender channel;
        public MessageSender Sender
        {
            set { this.channel = value; }
        }

        private OutboundChannel outboundChannel;
        public OutboundChannel MessageTracker
        {
            set { this.outboundChannel = value; }
        }

        /// <summary>
        /// Relies on MessageTypes being set first, because a null room throws here.
        /// </summary>
        public bool CanProcess(int messageType)
        {
            return this.messageTypeRoom.Contains(messageType);           
        }

        //------------------------------------------
        public Message ProcessMessage(Message message)
        {
            // Messages from the server user are reported with a null user ID, so handlers can tell
            // server-originated information apart from a client's.
            string userID = SelneVex.NetServer.IsServerUser(message.Header.UserID) ? null : message.Header.UserID;

            // Send and Post both carry a whole BinaryInformationContract, so no reassembly is
            // needed.
            if (message.Header.MessageType == this.messageTypeRoom.InformationBySend || message.Header.MessageType == this.messageTypeRoom.InformationByPost)
            {
                BinaryInformationContract contract = this.messageFactory.CreateMessage<BinaryInformationContract>(message);
                this.iCustomizeHandler.HandleInformation(userID, contract.InformationType, contract.Content);
            }
            else if (message.Header.MessageType == this.messageTypeRoom.BlobInformation || message.Header.MessageType == this.messageTypeRoom.BlobByRapidEngine)
            {
                BlobFragmentContract fragment = this.messageFactory.CreateMessage<BlobFragmentContract>(message);
                // A null result means no complete item is available yet, and the message is
                // consumed without further action.
                Information information = this.fragmentUnZip.AddFragment(message.Header.UserID, message.Header.DestUserID, fragment);
                if (information != null)
                {
                    // BlobInformation goes to the customize handler like plain information.
                    // BlobByRapidEngine goes to event subscribers instead and is dropped when none
                    // are attached.
                    if (message.Header.MessageType == this.messageTypeRoom.BlobInformation)
                    {
                        this.iCustomizeHandler.HandleInformation(userID, information.InformationType, information.Content);
                    }
                    else if (this.messageReceived != null)
                    {
                        // The assembled content is itself a serialized BlobAndTagContract, read
                        // from offset 0, that holds the payload bytes and a tag string.
                        BlobAndTagContract blobAndTagContract = CompactPropertySerializer.Default.Deserialize<BlobAndTagContract>(information.Content, 0);
                        this.messageReceived(userID, information.InformationType, blobAndTagContract.Message, blobAndTagContract.Tag);
                    }
                }
            }
            else if (message.Header.MessageType == this.messageTypeRoom.BlobQueryResult)
            {
                BlobFragmentContract fragment = this.messageFactory.CreateMessage<BlobFragmentContract>(message);
                Information information = this.fragmentUnZip.AddFragment(message.Header.UserID, message.Header.DestUserID, fragment);
                if (information != null)
                {
                    // Nothing reaches the customize handler on this path; the whole result goes
                    // only to the outbound channel's cache, keyed by the incoming message ID.
                    this.outboundChannel.CacheBlob(message.Header.MessageID, information.Content);
                }
            }
            else if (message.Header.MessageType == this.messageTypeRoom.InformationNeedAck)//带确认信息
            {
                //发送确认
                MessageHeader header = this.messageFactory.Wrap(message.Header);
                // The reply header is wrapped from the incoming one and retyped to Ack, with an
                // empty body. The ack goes out before the handler runs, so an exception in the
                // handler does not stop the acknowledgement.
                header.MessageType = this.messageTypeRoom.Ack;
                Message ackMessage = this.messageFactory.Write<EmptyContract>(header, null);
                this.channel.Send(ackMessage, false, ActionTypeOnChannelIsBusy.Continue);

                BinaryInformationContract contract = this.messageFactory.CreateMessage<BinaryInformationContract>(message);
                this.iCustomizeHandler.HandleInformation(userID, contract.InformationType, contract.Content);
            }
            else if (message.Header.MessageType == this.messageTypeRoom.Request)//收到新的请求,将接受返回Null，因为不需要发送确认。
            {
                MessageHeader header = this.messageFactory.Wrap(message.Header);
                header.MessageType = this.messageTypeRoom.Response;
                BinaryInformationContract contract = this.messageFactory.CreateMessage<BinaryInformationContract>(message);

                BinaryInformationContract retContract = null;
                // The finally block sends a Response even when HandleQuery throws. In that case
                // retContract stays null and the exception still propagates after the reply is
                // written.
                try
                {
                    byte[] ret = this.iCustomizeHandler.HandleQuery(userID, contract.InformationType, contract.Content);
                    retContract = new BinaryInformationContract(ret);
                }
                finally
                {
                    Message retMessage = this.messageFactory.Write<BinaryInformationContract>(header, retContract);

                    //应答信令优先级要高一点。后面的发送可以不阻塞当前请求的线程。
                    this.channel.Send(retMessage, true, ActionTypeOnChannelIsBusy.Continue);
                }

                // The reply has already gone out on the channel, so nothing is returned to the
                // caller.
                return null;
            }
            else if(message.Header.MessageType == this.messageTypeRoom.GetClientTimeRequest)
            {
                MessageHeader header = this.messageFactory.Wrap(message.Header);
                header.MessageType = this.messageTypeRoom.GetClientTimeResponse;
                // Uses the local clock at the time of the reply. Unlike the request path, this
                // response is returned for the caller to send rather than being sent here.
                ResGetTimeContract res = new ResGetTimeContract(DateTime.Now);
                return this.messageFactory.Write<ResGetTimeContract>(header, res);
            }

            // Unmatched types, and every branch above except the time request, end with no reply
            // message.
            return null;
        }
    }
}
