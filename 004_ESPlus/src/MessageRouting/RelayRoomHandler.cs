/*
 * Routes each incoming message by comparing its header priority with the codes held in a
 * CustomizeMessageTypeRoom. The codes are checked in a fixed order and the first match wins. Plain
 * information is decoded and passed straight to the customize handler. Blob messages are first
 * rebuilt fragment by fragment through a private InformationService and acted on only once
 * complete, going to the customize handler, the MessageReceived event, the echo handler or the ACK
 * outbox depending on their code. Replies are built from the incoming header; ACKs and query
 * responses go out through the channel, while time responses are returned to the caller.
 */
using System;
using ESPlus.Serialization;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using SelneVex;
using ESBasic;
using PeerTransport;
using Messaging;
using InformationServices;
using Dispatch2;
using Messages;
using Messaging.Protocol;
using Routing;
using Sinks;

namespace MessageRouting
{
    /// <summary>
    /// 定制消息处理器类。
    /// </summary>
    internal class RelayRoomHandler : ControllerBase
    {
        #region 字段和属性

        /// <summary>
        /// 信息处理器。
        /// </summary>
        private InformationService informationService = new InformationService();

        /// <summary>
        /// 获取消息处理完成后的事件。
        /// </summary>
        internal event CbGeneric<string, ClientType, int, byte[], string> MessageReceived;

        /// <summary>
        /// 回显通知的处理器。
        /// </summary>
        private CbGeneric<ClientType, string, int, byte[], string> clientMessageHandler;

        /// <summary>
        /// 消息工厂。
        /// </summary>
        private ContractFactory messageConverter;

        /// <summary>
        /// 可处理的标记对应的定制消息类型。
        /// </summary>
        private CustomizeMessageTypeRoom messageTypes;

        /// <summary>
        /// 定制的信息处理器对象。
        /// </summary>
        private ICustomizeHandler customizeHandler;

        /// <summary>
        /// 消息发送器。
        /// </summary>
        private MessageChannel messageSender;

        /// <summary>
        /// 消息ACK追踪器。
        /// </summary>
        private MessageOutbox ackRecorder;

        #endregion 字段和属性

        #region 事件相关

        /// <summary>
        /// 添加回显通知的处理器。
        /// </summary>
        internal void SetEchoMessageHandler(CbGeneric<ClientType, string, int, byte[], string> a)
        {
            // Handlers are combined into one multicast delegate, so adding the same handler twice
            // makes it run twice per echo notification.
            this.clientMessageHandler += a;
        }

        /// <summary>
        /// 移除回显通知的处理器。
        /// </summary>
        internal void RemoveClientMessageHandler(CbGeneric<ClientType, string, int, byte[], string> a)
        {
            // Removing takes off one occurrence of the handler. Removing one that was never added
            // leaves the delegate unchanged, and removing the last one leaves the field null,
            // which the echo branch checks before invoking.
            this.clientMessageHandler -= a;
        }
        #endregion

        #region IMessageHandler 成员

        /// <summary>
        /// 设置消息工厂。
        /// </summary>
        public void SetLocalIdentity(ContractFactory a)
        {
            // Every branch of ProcessMessage decodes its payload or builds its reply through this
            // factory, so it must be set before any message is processed.
            this.messageConverter = a;
        }

        /// <summary>
        /// 获取可处理的标记对应的定制消息类型。
        /// </summary>
        public CustomizeMessageTypeRoom GetMessageTypes()
        {
            return this.messageTypes;
        }

        /// <summary>
        /// Supplies the codes compared against the header priority, both in CanProcess and in every
        /// branch of ProcessMessage.
        /// </summary>
        public void SetMessageTypeRoom(CustomizeMessageTypeRoom a)
        {
            this.messageTypes = a;
        }

        /// <summary>
        /// 设置定制的信息处理器对象。
        /// </summary>
        public void SetCustomizeHandler(ICustomizeHandler a)
        {
            // Receives decoded content from the send, post, ACK-needed and BlobInformation
            // branches, and produces the answer bytes in the Request branch.
            this.customizeHandler = a;
        }

        /// <summary>
        /// 设置消息发送器。
        /// </summary>
        public void SetChannel(MessageChannel a)
        {
            // Only the InformationNeedAck and Request branches send through this channel; the time
            // branch returns its reply instead of sending it.
            this.messageSender = a;
        }

        /// <summary>
        /// 设置消息ACK追踪器。
        /// </summary>
        public void SetOutbox(MessageOutbox a)
        {
            // Only the BlobQueryResult branch uses this, handing it each completed query result.
            this.ackRecorder = a;
        }

        /// <summary>
        /// 判断是否能处理具有相应标记的消息。
        /// </summary>
        public bool CanProcess(int a)
        {
            // SetMessageTypeRoom must be called before this. With messageTypes unset, this and
            // ProcessMessage throw NullReferenceException.
            return this.messageTypes.Contains(a);
        }

        /// <summary>
        /// 处理接收到的消息。
        /// </summary>
        public Message ProcessMessage(Message a)
        {
            // Send and post information both carry one BinaryInformationContract and are handled
            // identically, with no reply.
            if (a.GetHeader().GetPriority() == this.messageTypes.InformationBySend || a.GetHeader().GetPriority() == this.messageTypes.InformationByPost)
            {
                BinaryInformationContract binaryInformationContract = this.messageConverter.ReadMessage<BinaryInformationContract>(a);
                // A payload text naming a server user becomes a null source user, so the customize
                // handler sees server-originated information as having no user; the same rule is
                // repeated in the later branches.
                string sourceUser = NetServer.IsServerUser(a.GetHeader().GetPayloadText()) ? null : a.GetHeader().GetPayloadText();
                this.customizeHandler.HandleInformation(sourceUser, a.GetHeader().GetClientType(), binaryInformationContract.InformationType, binaryInformationContract.Content);
                return null;
            }
            // These three codes share fragment reassembly keyed by payload text and receiver name;
            // they differ only in where the completed content goes.
            if (a.GetHeader().GetPriority() == this.messageTypes.BlobByRapidEngine || a.GetHeader().GetPriority() == this.messageTypes.BlobByRapidEngineNeedEcho || a.GetHeader().GetPriority() == this.messageTypes.BlobInformation)
            {
                BlobFragmentContract blobFragmentContract = this.messageConverter.ReadMessage<BlobFragmentContract>(a);
                // When AppendFragment returns null, nothing is delivered to any handler or event, and
                // no reply is sent.
                Information information = this.informationService.AppendFragment(a.GetHeader().GetPayloadText(), a.GetHeader().GetReceiverName(), blobFragmentContract);
                if (information == null)
                {
                    return null;
                }
                string item = NetServer.IsServerUser(a.GetHeader().GetPayloadText()) ? null : a.GetHeader().GetPayloadText();
                // BlobInformation hands the rebuilt content over as is. For the two rapid-engine
                // codes, the content is itself a serialized BlobAndTagContract that is unpacked
                // into message bytes and tag. If MessageReceived has no subscriber, a completed
                // blob is dropped.
                if (a.GetHeader().GetPriority() == this.messageTypes.BlobInformation)
                {
                    this.customizeHandler.HandleInformation(item, a.GetHeader().GetClientType(), information.InformationType, information.Content);
                }
                else if (this.MessageReceived != null)
                {
                    // Deserialization reads the whole reassembled content starting at offset 0.
                    BlobAndTagContract blobAndTagContract = CompactPropertySerializer.Default.Deserialize<BlobAndTagContract>(information.Content, 0);
                    this.MessageReceived(item, a.GetHeader().GetClientType(), information.InformationType, blobAndTagContract.Message, blobAndTagContract.Tag);
                }
                return null;
            }
            if (a.GetHeader().GetPriority() == this.messageTypes.BlobByRapidEngineEchoNotify)
            {
                BlobFragmentContract blobFragmentContract2 = this.messageConverter.ReadMessage<BlobFragmentContract>(a);
                // AppendFragment is called whether or not an echo handler is registered; a
                // completed blob with no handler is discarded after being deserialized.
                Information information2 = this.informationService.AppendFragment(a.GetHeader().GetPayloadText(), a.GetHeader().GetReceiverName(), blobFragmentContract2);
                if (information2 != null)
                {
                    string item2 = NetServer.IsServerUser(a.GetHeader().GetPayloadText()) ? null : a.GetHeader().GetPayloadText();
                    BlobAndTagContract blobAndTagContract2 = CompactPropertySerializer.Default.Deserialize<BlobAndTagContract>(information2.Content, 0);
                    if (this.clientMessageHandler != null)
                    {
                        this.clientMessageHandler(a.GetHeader().GetClientType(), item2, information2.InformationType, blobAndTagContract2.Message, blobAndTagContract2.Tag);
                    }
                }
                return null;
            }
            if (a.GetHeader().GetPriority() == this.messageTypes.BlobQueryResult)
            {
                BlobFragmentContract blobFragmentContract3 = this.messageConverter.ReadMessage<BlobFragmentContract>(a);
                // Unlike the other blob branches, this one passes the sender name rather than the
                // payload text to AppendFragment.
                Information information3 = this.informationService.AppendFragment(a.GetHeader().GetSenderName(), a.GetHeader().GetReceiverName(), blobFragmentContract3);
                if (information3 != null)
                {
                    // The completed content is filed under the incoming header's MessageID;
                    // incomplete results reach the outbox not at all.
                    this.ackRecorder.Attend(a.GetHeader().MessageID, information3.Content);
                }
                return null;
            }
            if (a.GetHeader().GetPriority() == this.messageTypes.InformationNeedAck)
            {
                // The ACK header is derived from the incoming header with only its priority
                // changed, and it is built with a null contract. It is sent before
                // HandleInformation runs, so the sender is acknowledged even if handling then
                // throws.
                IClientMessage ackHeader = this.messageConverter.EncryptPayload(a.GetHeader());
                ackHeader.SetPriority(this.messageTypes.Ack);
                Message a3 = this.messageConverter.CreateMessage<InviteRequestContract>(ackHeader, (InviteRequestContract)null);
                this.messageSender.Send(a3, false, ActionTypeOnChannelIsBusy.Continue);
                BinaryInformationContract binaryInformationContract2 = this.messageConverter.ReadMessage<BinaryInformationContract>(a);
                string item3 = NetServer.IsServerUser(a.GetHeader().GetPayloadText()) ? null : a.GetHeader().GetPayloadText();
                this.customizeHandler.HandleInformation(item3, a.GetHeader().GetClientType(), binaryInformationContract2.InformationType, binaryInformationContract2.Content);
                return null;
            }
            if (a.GetHeader().GetPriority() == this.messageTypes.Request)
            {
                IClientMessage responseHeader = this.messageConverter.EncryptPayload(a.GetHeader());
                // The reply's sender becomes a login ID built from the request's receiver name and
                // the default client type.
                responseHeader.SetSenderName(MSideHelper.ConstructLoginID(a.GetHeader().GetReceiverName(), MSideHelper.DefaultClientType));
                responseHeader.SetPriority(this.messageTypes.Response);
                BinaryInformationContract requestContract = this.messageConverter.ReadMessage<BinaryInformationContract>(a);
                BinaryInformationContract binaryInformationContract = null;
                // If HandleQuery throws, binaryInformationContract is still null, and the finally
                // block sends the response with that null contract before the exception
                // propagates. The requester is therefore answered in every case.
                try
                {
                    string item4 = NetServer.IsServerUser(a.GetHeader().GetPayloadText()) ? null : a.GetHeader().GetPayloadText();
                    byte[] array = this.customizeHandler.HandleQuery(item4, a.GetHeader().GetClientType(), requestContract.InformationType, requestContract.Content);

                    binaryInformationContract = new BinaryInformationContract(array);
                }
                finally
                {
                    Message A_ = this.messageConverter.CreateMessage<BinaryInformationContract>(responseHeader, binaryInformationContract);
                    this.messageSender.Send(A_, true, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }
            if (a.GetHeader().GetPriority() == this.messageTypes.GetClientTimeRequest)
            {
                IClientMessage timeHeader = this.messageConverter.EncryptPayload(a.GetHeader());
                timeHeader.SetPriority(this.messageTypes.GetClientTimeResponse);
                // Uses local machine time, not UTC.
                ResGetTimeContract contract = new ResGetTimeContract(DateTime.Now);
                // The reply is returned rather than sent, so delivering it is left to the caller
                // of ProcessMessage.
                return this.messageConverter.CreateMessage<ResGetTimeContract>(timeHeader, contract);
            }
            // Unmatched codes yield null, as do all branches except the time request.
            return null;
        }
        #endregion
    }
}
