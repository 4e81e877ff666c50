/*
 * Routes customized information messages between clients and the server. ProcessMessage checks
 * each incoming message type and raises InformationReceived for payloads it can read. Messages
 * addressed to the server go to the local handler, either directly or through a work queue; all
 * others are relayed to the destination client. Outbound methods build messages with the message
 * factory and send them through the message sender. Blocking variants then wait on the response
 * tracker for a reply matched by message ID, while callback variants register with the tracker
 * first. The setters must supply every dependency before Initialize builds the tracker and the
 * optional queue.
 */
using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using ESPlus.Advanced;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Server;
using ESPlus.Serialization;
using ChannelMessages;
using Contracts;
using dqL4n3r58mSaCqkKJho;
using MuQg21y4LwSJv3qh3S0;
using ociIr5ycEN3rkJoraOP;
using PybdTLyp9APsAs1N3K2;
using tXNnwZuWn82LGSBgBHW;
using wnXPTnQIv3K95KhdLTY;
using WorkQueue;
using System;
using System.Threading.Tasks;

namespace CustomizeServer
{
    /// <summary>
    /// Provide customized information service for EsPlus application.
    /// </summary>
    internal class CustomizeController : HandlerBase, ICustomizeController
    {
        /// <summary>
        /// Receives every incoming blob fragment for messages handled here, and is given the user
        /// ID of each disconnected user.
        /// </summary>
        private MessageRouter messageRouter;

        /// <summary>
        /// Built in Initialize. Replies pushed by ProcessMessage are matched here, by message type
        /// and message ID, to blocking waits or registered callbacks.
        /// </summary>
        private ConnectionSink responseTracker;

        private MessageFactory messageFactory;

        private MessageSender messageSender;

        /// <summary>
        /// Holds the numeric message-type codes that every dispatch branch compares against.
        /// CanProcess accepts exactly the codes it contains.
        /// </summary>
        private CustomizeMessageTypeRoom messageTypes;

        private ICustomizeHandler customizeHandler;

        private IUserManager userManager;

        /// <summary>
        /// Read only when Initialize builds the tracker, so a change made afterwards does not
        /// affect the existing tracker.
        /// </summary>
        private int responseTimeout;

        private IPlatformUserManager platformUserManager;

        /// <summary>
        /// Like responseTimeout, this is passed to the tracker only inside Initialize.
        /// </summary>
        private int maxPendingResponses;

        /// <summary>
        /// Remains null until SetLogger is given a non-null value. HandleQueuedMessage logs through
        /// it.
        /// </summary>
        protected IAgileLogger logger;

        /// <summary>
        /// Stays null unless Initialize is called in TaskQueue mode. DispatchMessage uses the null
        /// check to choose between queued and direct handling.
        /// </summary>
        private WorkQueueProcessor taskQueue;

        /// <summary>
        /// Incremented atomically once per outgoing blob, so concurrent sends get distinct blob
        /// ids. Every fragment of one blob shares the same id.
        /// </summary>
        private int blobIdCounter;

        /// <summary>
        /// Raised before routing for each incoming message whose body reads as a
        /// BinaryInformationContract, including messages that are only relayed to another client.
        /// </summary>
        public event CbGeneric<Information> InformationReceived;

        /// <summary>
        /// Raised by RelayMessage when the destination user is offline and the payload can be read
        /// as a BinaryInformationContract.
        /// </summary>
        public event CbGeneric<Information> TransmitFailed;

        /// <summary>
        /// Raised for BlobByRapidEngine blobs addressed to the server. It carries the sender ID,
        /// the information type, the unpacked message bytes and the tag.
        /// </summary>
        internal event CbGeneric<string, int, byte[], string> MessageReceived;

        public void SetMessageBuilder(MessageFactory value)
        {
            messageFactory = value;
        }

        public void SetMessageSender(MessageSender value)
        {
            messageSender = value;
        }

        public CustomizeMessageTypeRoom GetMessageTypes()
        {
            return messageTypes;
        }

        public void SetMessageTypes(CustomizeMessageTypeRoom value)
        {
            messageTypes = value;
        }

        public void SetCustomizeHandler(ICustomizeHandler value)
        {
            customizeHandler = value;
        }

        public IUserManager GetUserManager()
        {
            return userManager;
        }

        public void SetUserManager(IUserManager value)
        {
            userManager = value;
        }

        public int GetResponseTimeout()
        {
            return responseTimeout;
        }

        public void SetResponseTimeout(int value)
        {
            responseTimeout = value;
        }

        /// <summary>
        /// Manager to judge client user on/off line status.
        /// </summary>
        public void SetPlatformUserManager(IPlatformUserManager value)
        {
            platformUserManager = value;
        }

        public int GetMaxPendingResponses()
        {
            return maxPendingResponses;
        }

        public void SetMaxPendingResponses(int value)
        {
            maxPendingResponses = value;
        }

        /// <summary>
        /// Logger used to log exception.
        /// </summary>
        public void SetLogger(IAgileLogger value)
        {
            // A null value is ignored, so the logger already set stays in place.
            if (value != null)
            {
                logger = value;
            }
        }

        internal WorkQueueProcessor GetTaskQueue()
        {
            return taskQueue;
        }

        /// <summary>
        /// Set mode to handle Information from clients. 
        /// </summary>
        public void Initialize(CustomizeInfoHandleMode mode, int maximumTasksCount)
        {
            // SetMaxPendingResponses, SetResponseTimeout and SetUserManager must be called before
            // this line. Calling Initialize again replaces the tracker and adds a second
            // disconnect subscription.
            responseTracker = new CountingResponseTracker(maxPendingResponses, responseTimeout);
            userManager.SomeOneDisconnected += OnUserDisconnected;
            if (mode == CustomizeInfoHandleMode.TaskQueue)
            {
                // In TaskQueue mode, messages for the server are handled on the queue's worker
                // through HandleQueuedMessage. In any other mode they are handled on the thread
                // that called ProcessMessage.
                taskQueue = new WorkQueueProcessor(maximumTasksCount, HandleQueuedMessage);
            }
        }

        private void OnUserDisconnected(UserData userData, DisconnectedType disconnectedType)
        {
            messageRouter.FRODPNaQma(userData.UserID);
        }

        /// <summary>
        /// Determine if the customized controller can process a type information contract.
        /// </summary>
        public bool CanProcess(int messageType)
        {
            return messageTypes.Contains(messageType);
        }

        private void HandleQueuedMessage(MessageModels.Message message)
        {
            // The catch keeps a failing handler from escaping the queue worker. On the direct
            // path, exceptions propagate to the caller of ProcessMessage instead.
            try
            {
                HandleMessage(message);
            }
            catch (Exception ex)
            {
                logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7544), ESBasic.Loggers.ErrorLevel.Standard);
            }
        }

        private void HandleMessage(MessageModels.Message message)
        {
            // Reached only through DispatchMessage, for messages addressed to the server. Send and
            // Post messages are handled the same way, and no reply is sent for either.
            if (message.Header.MessageType == messageTypes.InformationBySend || message.Header.MessageType == messageTypes.InformationByPost)
            {
                var content = messageFactory.ReadMessage<BinaryInformationContract>(message);
                customizeHandler.HandleInformation(message.Header.UserID, content.InformationType, content.Content);
                return;
            }

            // Each fragment is passed to the message router. A null result means there is nothing
            // to hand on for this fragment yet, so handling stops here.
            if (message.Header.MessageType == messageTypes.BlobInformation || message.Header.MessageType == messageTypes.BlobByRapidEngine)
            {
                var fragment = messageFactory.ReadMessage<BlobFragmentContract>(message);
                var blobData = messageRouter.dAdDBM37v3(message.Header.UserID, message.Header.DestUserID, fragment);
                if (blobData == null)
                {
                    return;
                }

                // BlobInformation goes straight to the handler. BlobByRapidEngine is unpacked as
                // the BlobAndTagContract built in SendBlobByRapidEngine, and only when
                // MessageReceived has a subscriber.
                if (message.Header.MessageType == messageTypes.BlobInformation)
                {
                    customizeHandler.HandleInformation(message.Header.UserID, blobData.InformationType, blobData.Content);
                    return;
                }

                if (MessageReceived != null)
                {
                    // Reads from offset 0 because the whole blob is one serialized contract, which
                    // mirrors the serialization in SendBlobByRapidEngine.
                    var content2 = ESPlus.Serialization.CompactPropertySerializer.Default.Deserialize<BlobAndTagContract>(blobData.Content, 0);

                    MessageReceived(message.Header.UserID, blobData.InformationType, content2.Message, content2.Tag);
                }
                return;
            }

            if (message.Header.MessageType == messageTypes.BlobQuery)
            {
                var fragment = messageFactory.ReadMessage<BlobFragmentContract>(message);
                var queryInformation = messageRouter.dAdDBM37v3(message.Header.UserID, message.Header.DestUserID, fragment);
                if (queryInformation != null)
                {
                    // The query is handled synchronously, but its result is sent from a thread
                    // pool task, so fragmenting the reply does not hold up the handling thread.
                    byte[] responseBlob = customizeHandler.HandleQuery(message.Header.UserID, queryInformation.InformationType, queryInformation.Content);
                    // Copied so the lambda captures the request ID. The last fragment of the
                    // result reuses it, which lets the requester match the reply to its query.
                    int messageID = message.Header.MessageID;
                    Task.Run(() => SendBlobQueryResult(message.Header.UserID, queryInformation.InformationType, responseBlob, messageID));
                }
                return;
            }

            if (message.Header.MessageType == messageTypes.InformationNeedAck)
            {
                // The ack is sent before the handler runs, so a sender waiting on it is released
                // even if the handler later throws. The ack reuses the request header, retyped to
                // Ack.
                var ack = messageFactory.CreateResponseHeader(message.Header);
                ack.MessageType = messageTypes.Ack;
                var ackMessage = messageFactory.CreateMessage<EmptyContract>(ack, null);
                messageSender.SendMessage(true, ackMessage, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                var content = messageFactory.ReadMessage<BinaryInformationContract>(message);
                customizeHandler.HandleInformation(message.Header.UserID, content.InformationType, content.Content);
                return;
            }

            if (message.Header.MessageType == messageTypes.Request)
            {
                var responseData = messageFactory.CreateResponseHeader(message.Header);
                responseData.MessageType = messageTypes.Response;
                var requestContent = messageFactory.ReadMessage<BinaryInformationContract>(message);
                BinaryInformationContract responseContent = null;

                // The finally block makes sure a Response always goes back. If HandleQuery throws,
                // responseContent is still null, a reply with an empty body is sent, and the
                // exception continues upward. QueryLocalClient treats such an empty body as a
                // HandingException.
                try
                {
                    var result = customizeHandler.HandleQuery(message.Header.UserID, requestContent.InformationType, requestContent.Content);
                    responseContent = new BinaryInformationContract(result);
                }
                finally
                {
                    var response = messageFactory.CreateMessage<BinaryInformationContract>(responseData, responseContent);
                    messageSender.SendMessage(true, response, message.Header.UserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                }
            }
        }

        #region Server handler
        private void SendBlobQueryResult(string destUserID, int informationType, byte[] blob, int messageID)
        {
            // The blob query result is sent in fixed 1200-byte blocks. For example, a 3000-byte
            // result goes out as fragments of 1200, 1200 and 600 bytes, and the last one carries
            // messageID.
            this.SendBlobFragments(destUserID, informationType, blob, 1200, messageTypes.BlobQueryResult, messageID);
        }

        private void DispatchMessage(MessageModels.Message message)
        {
            if (taskQueue != null)
            {
                taskQueue.EnqueueWork(message);
                return;
            }
            HandleMessage(message);
        }
        #endregion

        public MessageModels.Message ProcessMessage(MessageModels.Message message)
        {
            // Ack, blob fragments and the client time reply are left out here because their payload
            // is not a BinaryInformationContract and could not be read as one. An empty body raises nothing.
            if (InformationReceived != null && message.Header.MessageType != messageTypes.Ack && message.Header.MessageType != messageTypes.BlobInformation && message.Header.MessageType != messageTypes.BlobByRapidEngine && message.Header.MessageType != messageTypes.BlobQuery && message.Header.MessageType != messageTypes.GetClientTimeResponse)
            {
                // Request and Response bodies are read here too, so subscribers also see queries
                // and replies. A null content leaves the event unraised.
                var content = messageFactory.ReadMessage<BinaryInformationContract>(message);
                if (content != null)
                {
                    var binaryInformation = new Information(message.Header.UserID, message.Header.DestUserID, content.InformationType, content.Content);
                    InformationReceived(binaryInformation);
                }
            }

            if (message.Header.MessageType == messageTypes.InformationBySend || message.Header.MessageType == messageTypes.InformationByPost)
            {
                // The destination ID decides the path. Messages addressed to the server are
                // handled locally; all others are forwarded to the destination client.
                if (SelneVex.NetServer.IsServerUser(message.Header.DestUserID))
                {
                    DispatchMessage(message);
                    return null;
                }

                // Post messages are relayed with an ack request, while Send messages are relayed
                // without one.
                RelayMessage(message, message.Header.MessageType == messageTypes.InformationByPost, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            if (message.Header.MessageType == messageTypes.BlobInformation || message.Header.MessageType == messageTypes.BlobByRapidEngine || message.Header.MessageType == messageTypes.BlobQuery)
            {
                if (SelneVex.NetServer.IsServerUser(message.Header.DestUserID))
                {
                    DispatchMessage(message);
                    return null;
                }

                RelayMessage(message, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            if (message.Header.MessageType == messageTypes.InformationNeedAck)
            {
                if (SelneVex.NetServer.IsServerUser(message.Header.DestUserID))
                {
                    DispatchMessage(message);
                    return null;
                }

                RelayMessage(message, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            // A reply addressed to the server completes a pending wait or callback in the tracker.
            // Any other reply is forwarded to the client that made the request.
            if (message.Header.MessageType == messageTypes.Response || message.Header.MessageType == messageTypes.Ack)
            {
                if (SelneVex.NetServer.IsServerUser(message.Header.DestUserID))
                {
                    responseTracker.PushResponse(message);
                    return null;
                }

                RelayMessage(message, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            if (message.Header.MessageType == messageTypes.Request)
            {
                if (SelneVex.NetServer.IsServerUser(message.Header.DestUserID))
                {
                    DispatchMessage(message);
                    return null;
                }

                RelayMessage(message, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            // Time replies always go to the tracker, whatever their destination, because
            // GetClientTime waits on them.
            if (message.Header.MessageType == messageTypes.GetClientTimeResponse)
            {
                responseTracker.PushResponse(message);
                return null;
            }

            // Unlisted message types are ignored. Every branch returns null, so no reply is ever
            // produced through the return value.
            return null;
        }

        /// <summary>
        /// Handle customized message.
        /// </summary>
        private void RelayMessage(MessageModels.Message message, bool needAck, SelneVex.ActionTypeOnChannelIsBusy actionType)
        {
            // Online status here comes from platformUserManager. The direct-send methods below
            // check userManager instead.
            if (platformUserManager.IsUserOnLine(message.Header.DestUserID))
            {
                messageSender.SendMessage(needAck, message, message.Header.DestUserID, actionType);
                return;
            }

            // Blob fragments and acks for an offline user are dropped without raising TransmitFailed,
            // since their payload cannot be read as a BinaryInformationContract.
            if (message.Header.MessageType == messageTypes.BlobByRapidEngine)
            {
                return;
            }

            if (message.Header.MessageType == messageTypes.BlobInformation || message.Header.MessageType == messageTypes.BlobQuery || message.Header.MessageType == messageTypes.Ack)
            {
                return;
            }

            // Only readable message types reach this point, and the content is read even when
            // TransmitFailed has no subscriber.
            var content = messageFactory.ReadMessage<BinaryInformationContract>(message);
            var info = new Information(message.Header.UserID, message.Header.DestUserID, content.InformationType, content.Content);
            if (TransmitFailed != null)
            {
                TransmitFailed(info);
            }
        }

        /// <summary>
        /// Handle blob information data by custom system.
        /// </summary>
        internal void SendBlobByRapidEngine(string destUserID, int informationType, byte[] message, string tag, int blockSize)
        {
            // The tag is packed with the bytes into one serialized blob and sent as
            // BlobByRapidEngine fragments. HandleMessage unpacks it again before raising
            // MessageReceived.
            ESPlus.Application.BlobAndTagContract m = new ESPlus.Application.BlobAndTagContract(message, tag);
            byte[] data = ESPlus.Serialization.CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(m);

            SendBlobFragments(destUserID, informationType, data, blockSize, messageTypes.BlobByRapidEngine);
        }

        /// <summary>
        /// Just send a binary information.
        /// </summary>
        public void Send(string destUserID, int informationType, byte[] message)
        {
            // Sends without an ack and without an online check, so nothing reports whether the
            // message was delivered.
            var msg = messageFactory.CreateMessage<BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.InformationBySend, new BinaryInformationContract(informationType, message), destUserID);
            messageSender.SendMessage(false, msg, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// To local client, and wait until destination user's reception.
        /// </summary>
        public void SendCertainlyToLocalClient(string destUserID, int informationType, byte[] message)
        {
            // Throws when userManager reports the user offline, instead of failing silently.
            if (!userManager.IsUserOnLine(destUserID))
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7690), destUserID));
            }

            MessageModels.Message m = this.messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.InformationNeedAck, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, message), destUserID);
            messageSender.SendMessage(false, m, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            // Blocks until an Ack carrying this message's ID is pushed to the tracker, which was
            // built with responseTimeout.
            responseTracker.PickupResponse(messageTypes.Ack, m.Header.MessageID);
        }

        /// <summary>
        /// Callback will be called when received ack.
        /// </summary>
        public void SendCertainlyToLocalClient(string destUserID, int informationType, byte[] message, ESPlus.Application.ResultHandler callback, object tag)
        {
            if (!userManager.IsUserOnLine(destUserID))
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7690), destUserID));
            }

            MessageModels.Message m = this.messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.InformationNeedAck, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, message), destUserID);

            // The callback is registered before the message is sent, so an ack that arrives
            // quickly still finds it.
            responseTracker.RegisterCallback(messageTypes.Ack, m.Header.MessageID, new CompletionCallback(OnAckResult), new ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.ResultHandler>(callback, tag));
            messageSender.SendMessage(false, m, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }


        private void OnAckResult(Exception error, MessageModels.Message response, object state)
        {
            var cc = (ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.ResultHandler>)state;
            // Reports success as the absence of an error and passes the caller's tag back. A null
            // handler means nothing is called.
            while (cc.Handler != null)
            {
                cc.Handler(error == null, cc.Tag);
                return;
            }
        }


        /// <summary>
        /// To local client and returns send result.
        /// </summary>
        public bool Send(string destUserID, int informationType, byte[] message, bool needAck, SelneVex.ActionTypeOnChannelIsBusy actionType)
        {
            // needAck selects InformationByPost and is also passed to the sender. When needAck is
            // false, InformationBySend is used.
            int t = messageTypes.InformationBySend;
            if (needAck)
            {
                t = messageTypes.InformationByPost;
            }

            MessageModels.Message a = messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), t, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, message), destUserID);
            return messageSender.SendMessage(needAck, a, destUserID, actionType);
        }

        /// <summary>
        /// Post information to local client by another tag.
        /// </summary>
        public bool Post(string destUserID, int informationType, byte[] message, string tag, string thirdPartyName, int pickupCode, bool needAck)
        {
            // thirdPartyName is passed where the other methods pass an embedded string, and the
            // message is sent through WZpcr3JJP3 together with the tag and pickupCode.
            MessageModels.Message a = this.messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(thirdPartyName, messageTypes.InformationBySend, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, message), destUserID);

            return messageSender.WZpcr3JJP3(a, destUserID, tag, pickupCode, needAck);
        }

        /// <summary>
        /// Query local client data.
        /// </summary>
        public byte[] QueryLocalClient(string destUserID, int infoType, byte[] message)
        {
            if (!userManager.IsUserOnLine(destUserID))
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7690), destUserID));
            }

            MessageModels.Message a = this.messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.Request, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(infoType, message), destUserID);
            messageSender.SendMessage(false, a, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);

            // Waits for the Response whose ID matches the request. A reply with an empty body, as
            // sent when the handler threw, becomes a HandingException.
            a = this.responseTracker.PickupResponse(messageTypes.Response, a.Header.MessageID);
            ESPlus.Application.CustomizeInfo.BinaryInformationContract content = this.messageFactory.ReadMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(a);
            if (content == null)
            {
                throw new HandingException(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7778), destUserID, infoType));
            }
            return content.Content;
        }

        /// <summary>
        /// Query local client data.
        /// </summary>
        public void QueryLocalClient(string destUserID, int infoType, byte[] message, ESPlus.Application.CallbackHandler callback, object tag)
        {
            if (!userManager.IsUserOnLine(destUserID))
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7690), destUserID));
            }

            MessageModels.Message m = this.messageFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.Request, new ESPlus.Application.CustomizeInfo.BinaryInformationContract(infoType, message), destUserID);

            // The same ordering applies as in the ack callback variant: the callback is registered
            // first, then the request is sent.
            responseTracker.RegisterCallback(messageTypes.Response, m.Header.MessageID, new CompletionCallback(OnQueryResult), new ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.CallbackHandler>(callback, tag));
            messageSender.SendMessage(false, m, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }


        private void OnQueryResult(Exception error, MessageModels.Message response, object state)
        {
            var cc = (ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.CallbackHandler>)state;
            // Stays null whenever an error is reported, so the handler receives either data or an
            // error.
            byte[] v = null;
            if (error == null)
            {
                // A reply with an empty body is turned into an error here, matching the blocking
                // overload.
                var r = messageFactory.ReadMessage<BinaryInformationContract>(response);
                if (r == null)
                {
                    error = new HandingException(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7910));
                }
                else
                {
                    v = r.Content;
                }
            }

            if (cc.Handler != null)
            {
                cc.Handler(error, v, cc.Tag);
            }
        }

        /// <summary>
        /// GetTime
        /// </summary>
        public DateTime? GetClientTime(string destUserID)
        {
            if (!userManager.IsUserOnLine(destUserID))
            {
                // Unlike the other direct methods, an offline user yields null instead of an
                // exception.
                return null;
            }

            var m = messageFactory.CreateMessage<EmptyContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageTypes.GetClientTimeRequest, (EmptyContract)null, destUserID);
            messageSender.SendMessage(false, m, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            // ProcessMessage pushes every GetClientTimeResponse to the tracker, and this call
            // picks out the one matching the request's message ID.
            var res = responseTracker.PickupResponse(messageTypes.GetClientTimeResponse, m.Header.MessageID);
            var time = messageFactory.ReadMessage<ESPlus.Application.CustomizeInfo.ResGetTimeContract>(res);
            return time.Time;
        }

        /// <summary>
        /// 发送二进制块信息。
        /// </summary>
        /// <param name="destUserID">目标用户，必须为本地客户端用户。</param>
        /// <param name="blockSize">每个块的长度。</param>
        public void SendBlob(string destUserID, int informationType, byte[] message, int blockSize)
        {
            SendBlobFragments(destUserID, informationType, message, blockSize, messageTypes.BlobInformation);
        }

        /// <summary>
        /// 发送二进制块信息。
        /// </summary>
        /// <param name="destUserID">目标用户，必须为本地客户端用户。</param>
        /// <param name="blockSize">每个块的长度。</param>
        public void SendBlobFragments(string destUserID, int informationType, byte[] message, int blockSize, int messageType, int? lastMessageID = default(int?))
        {
            // A null or empty payload or a null destination returns silently, and so does an
            // offline user on the next check. In neither case is anything sent.
            if ((message == null || message.Length == 0) || destUserID == null)
            {
                return;
            }

            if (!platformUserManager.IsUserOnLine(destUserID))
            {
                return;
            }

            // A block size of zero is rejected before the division below.
            if (blockSize == 0)
            {
                throw new ArgumentException(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8034));
            }

            int num = System.Threading.Interlocked.Increment(ref blobIdCounter);
            // Computes the fragment count as a rounded-up division. For example, 2500 bytes in
            // 1000-byte blocks gives 2 plus 1 for the remainder, so 3 fragments.
            int num2 = message.Length / blockSize;
            if (message.Length % blockSize > 0)
            {
                num2++;
            }
            for (int v = 0; v < num2; v++)
            {
                byte[] array = null;
                if (v < num2 - 1)
                {
                    array = new byte[blockSize];
                }
                else
                {
                    // The last fragment takes whatever remains. For 2500 bytes that is 2500 -
                    // 2*1000 = 500; for an exact 2000 it is a full 1000.
                    array = new byte[message.Length - v * blockSize];
                }
                Buffer.BlockCopy(message, v * blockSize, array, 0, array.Length);
                // Each fragment carries the shared blob id, its index and a flag that is true only
                // on the last fragment.
                ESPlus.Application.BlobFragmentContract blobFragmentContract = new ESPlus.Application.BlobFragmentContract(num, informationType, v, array, v == num2 - 1);
                var request = messageFactory.CreateMessage<ESPlus.Application.BlobFragmentContract>(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), messageType, blobFragmentContract, destUserID);
                // Only the last fragment takes the caller's message ID, so a requester waiting on
                // that ID is completed once the final piece arrives.
                if (v == num2 - 1 && lastMessageID.HasValue)
                {
                    request.Header.MessageID = lastMessageID.Value;
                }
                // Fragments are sent in index order, with no ack requested for any of them.
                messageSender.SendMessage(false, request, destUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            }
        }
    }
}
