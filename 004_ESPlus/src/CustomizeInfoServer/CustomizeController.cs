/*
 * Routes custom information messages on the server side and sends such messages to clients. Each
 * decision compares the header priority with a code held in messageTypeRoom. ProcessMessage checks
 * whether the receiver is the server user: if so, it calls DispatchMessage, which queues to a
 * WorkDispatcher or calls HandleMessage inline; otherwise ForwardMessage sends the message to the
 * online user or raises TransmitFailed. The outgoing ack, query and client-time calls match
 * replies through responseQueue by reply type and MessageID, and ProcessMessage pushes those
 * replies in. Initialize reads messageWindow, messageTimeout and userManager, so those setters
 * must run before it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Callbacks;
using Dispatch2;
using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Server.UserManagement;
using ESPlus.Advanced;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Server;
using ESPlus.Serialization;
using InformationServices;
using Messages;
using Messaging.Protocol;
using Messaging.Sending;
using ResourceCipher;
using Responses;
using Routing;
using Sinks;
using ResponseQueue2;
using WorkDispatch;

namespace CustomizeInfoServer
{
    /// <summary>
    /// Most dependencies are set-only properties. ProcessMessage and the send methods use
    /// messageFactory, messageSender, messageTypeRoom and platformUserManager without null checks,
    /// so all of them must be assigned before traffic starts.
    /// </summary>
    class CustomizeController : ControllerBase, ICustomizeController
    {
        /// <summary>
        /// Reassembles incoming blob fragments into whole Information objects. It is created in
        /// Initialize and cleared for a login ID when that user disconnects.
        /// </summary>
        private InformationService informationService;

        /// <summary>
        /// Built in Initialize from messageWindow and messageTimeout, so changing those properties
        /// afterwards has no effect on it. Every blocking Pickup and every RegisterCallback in this
        /// class goes through it.
        /// </summary>
        private ISendThrottle responseQueue;

        /// <summary>
        /// Raised only from ForwardMessage, and only when the receiver is offline and the message
        /// body is a whole BinaryInformationContract.
        /// </summary>
        private CbGeneric<Information> transmitFailed;

        /// <summary>
        /// 目标用户不在线、信息无法转发时发生。
        /// </summary>
        public event CbGeneric<Information> TransmitFailed
        {
            // Lock-free add: it reads the current delegate, combines it with the new one, and
            // retries if another thread replaced the field in between, so concurrent subscribers
            // are not lost.
            add
            {
                CbGeneric<Information> oldHandler, newHandler;
                do
                {
                    oldHandler = this.transmitFailed;
                    newHandler = (CbGeneric<Information>)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref this.transmitFailed, newHandler, oldHandler) != oldHandler);
            }
            // Same compare-and-retry loop as add, but with Delegate.Remove; removing a handler
            // that was never added leaves the list unchanged.
            remove
            {
                CbGeneric<Information> oldHandler, newHandler;
                do
                {
                    oldHandler = this.transmitFailed;
                    newHandler = (CbGeneric<Information>)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref this.transmitFailed, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raised from HandleMessage once a rapid-engine blob has been fully reassembled. The
        /// arguments are the header payload text, the client type, the information type, and the
        /// unwrapped blob bytes and tag.
        /// </summary>
        private CbGeneric<string, ClientType, int, byte[], string> messageReceived;

        /// <summary>
        /// 有消息到达时发生
        /// </summary>
        internal event CbGeneric<string, ClientType, int, byte[], string> MessageReceived
        {
            // Uses the same compare-exchange retry pattern as TransmitFailed, so subscribing from
            // several threads needs no lock.
            add
            {
                CbGeneric<string, ClientType, int, byte[], string> oldHandler, newHandler;
                do
                {
                    oldHandler = this.messageReceived;
                    newHandler = (CbGeneric<string, ClientType, int, byte[], string>)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref this.messageReceived, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                CbGeneric<string, ClientType, int, byte[], string> oldHandler, newHandler;
                do
                {
                    oldHandler = this.messageReceived;
                    newHandler = (CbGeneric<string, ClientType, int, byte[], string>)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref this.messageReceived, newHandler, oldHandler) != oldHandler);
            }
        }

        #region ICustomizeController 成员

        /// <summary>
        /// Creates and parses every message this class sends or reads. EncryptPayload also turns an
        /// incoming header into the header of the ack or response.
        /// </summary>
        private ContractFactory messageFactory;
        public ContractFactory MessageFactory
        {
            set { this.messageFactory = value; }
        }

        private IMessageSender messageSender;
        /// <summary>
        /// 指令发送
        /// </summary>
        public IMessageSender MessageSender
        {
            set { this.messageSender = value; }
        }

        /// <summary>
        /// Holds every priority code this class compares against. If it is unset, CanProcess,
        /// ProcessMessage and all the send paths fail.
        /// </summary>
        private CustomizeMessageTypeRoom messageTypeRoom;
        /// <summary>
        /// 定制指令的管理对象
        /// </summary>
        public CustomizeMessageTypeRoom MessageType
        {
            get { return messageTypeRoom; }
            set { messageTypeRoom = value; }
        }

        private ICustomizeHandler customizeHandler;
        /// <summary>
        /// 定制指令的分派对象
        /// </summary>
        public ICustomizeHandler CustomizeHandler
        {
            set { customizeHandler = value; }
        }

        private IUserManager userManager;
        /// <summary>
        /// 用户信息管理
        /// </summary>
        public IUserManager UserManager
        {
            get { return userManager; }
            set { userManager = value; }
        }

        /// <summary>
        /// Read only once, when Initialize passes it to the response queue constructor.
        /// </summary>
        private int messageTimeout;
        /// <summary>
        /// 无应答的最长等待时间
        /// </summary>
        public int MessageTimeout
        {
            get { return messageTimeout; }
            set { messageTimeout = value; }
        }

        private IPlatformUserManager platformUserManager;
        /// <summary>
        /// 当前平台的用户管理
        /// </summary>
        public IPlatformUserManager PlatformUserManager
        {
            set { platformUserManager = value; }
        }

        /// <summary>
        /// Passed to the response queue together with messageTimeout in Initialize; setting it
        /// later does not resize the existing queue.
        /// </summary>
        private int messageWindow;
        public int MessageWindow
        {
            get { return messageWindow; }
            set { messageWindow = value; }
        }

        protected IAgileLogger logger;
        public IAgileLogger Logger
        {
            // A null value is ignored, so the logger assigned earlier stays in place.
            set
            {
                if (value != null)
                {
                    this.logger = value;
                }
            }
        }

        /// <summary>
        /// Stays null unless Initialize ran in TaskQueue mode. DispatchMessage and the echo branch
        /// of ProcessMessage use this null to choose inline handling.
        /// </summary>
        private WorkDispatcher messageQueue;

        internal WorkDispatcher MessageQueue
        {
            get { return messageQueue; }
        }

        /// <summary>
        /// Must run once the properties above are set; it creates the response queue and blob
        /// service and hooks user disconnects.
        /// </summary>
        public void Initialize(CustomizeInfoHandleMode mode, int workThreadCount)
        {
            this.responseQueue = new ResponseQueue(this.messageWindow, this.messageTimeout);
            this.informationService = new InformationService();
            this.userManager.UserDisconnected += this.OnUserDisconnected;

            // In every mode other than TaskQueue, messageQueue stays null, and local messages are
            // then handled on the thread that called ProcessMessage.
            bool flag = mode == CustomizeInfoHandleMode.TaskQueue;
            if (flag)
            {
                this.messageQueue = new WorkDispatcher(workThreadCount, new CbGeneric<ServerMessage>(this.ProcessQueuedMessage));
            }
        }

        /// <summary>
        /// Drops whatever the information service holds for this login ID when the user manager
        /// reports a disconnect.
        /// </summary>
        private void OnUserDisconnected(string loginID)
        {
            this.informationService.RemoveUser(loginID);
        }

        /// <summary>
        /// Returns true when the given code is one of those registered in messageTypeRoom.
        /// </summary>
        public bool CanProcess(int info)
        {
            return messageTypeRoom.Contains(info);
        }

        /// <summary>
        /// Entry point for the WorkDispatcher workers, also called directly for the echo blob
        /// variant. Exceptions from HandleMessage are logged at standard level here and do not
        /// reach the caller.
        /// </summary>
        private void ProcessQueuedMessage(ServerMessage message)
        {
            try
            {
                HandleMessage(message);
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, StringTable.Get(9062), ErrorLevel.Standard);
            }
        }

        /// <summary>
        /// Handles a message addressed to the server itself. Each branch picks a priority group,
        /// parses the body in the matching way and passes it to customizeHandler or to
        /// MessageReceived. Codes that match no branch are ignored.
        /// </summary>
        private void HandleMessage(ServerMessage message)
        {
            // Plain send or post information is handed straight to the handler. The payload text
            // goes first, the same value that the echo path in ProcessMessage later uses as the
            // reply address.
            bool flag = message.GetHeader().GetPriority() == messageTypeRoom.InformationBySend || message.GetHeader().GetPriority() == messageTypeRoom.InformationByPost;
            if (flag)
            {
                BinaryInformationContract binaryInformationContract = messageFactory.ReadMessage<BinaryInformationContract>(message);
                this.customizeHandler.HandleInformation(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), binaryInformationContract.InformationType, binaryInformationContract.Content);
                return;
            }

            bool flag2 = message.GetHeader().GetPriority() == messageTypeRoom.BlobInformation
                || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngine
                || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineNeedEcho
                || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineToSpecialDevice;
            if (flag2)
            {
                BlobFragmentContract fragment = messageFactory.ReadMessage<BlobFragmentContract>(message);
                // Fragments here are keyed by payload text and receiver name, while the BlobQuery
                // branch below keys them by sender name. Handling goes on only when AppendFragment
                // returns an Information; on a null result this fragment stays with the service
                // and nothing else happens.
                Information info = this.informationService.AppendFragment(message.GetHeader().GetPayloadText(), message.GetHeader().GetReceiverName(), fragment);
                bool flag3 = info != null;
                if (!flag3)
                {
                    return;
                }

                // Only BlobInformation goes to customizeHandler. The three rapid-engine variants
                // carry a serialized BlobAndTagContract and are raised through MessageReceived
                // instead.
                if (message.GetHeader().GetPriority() == messageTypeRoom.BlobInformation)
                {
                    this.customizeHandler.HandleInformation(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), info.InformationType, info.Content);
                    return;
                }

                // With no subscriber, a reassembled rapid-engine blob is dropped without being
                // deserialized.
                bool flag4 = this.messageReceived != null;
                if (flag4)
                {
                    // Offset 0, because SendBlobWithTag and SendTaggedBlob serialize the whole
                    // contract as the blob content.
                    BlobAndTagContract blobAndTagContract = CompactPropertySerializer.Default.Deserialize<BlobAndTagContract>(info.Content, 0);
                    this.messageReceived(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), info.InformationType, blobAndTagContract.Message, blobAndTagContract.Tag);
                }
                return;
            }

            #region 大容量信息查询
            // A blob query is reassembled, answered by HandleQuery, and the answer goes back to
            // the requester as BlobQueryResult fragments.
            if (message.GetHeader().GetPriority() == messageTypeRoom.BlobQuery)
            {
                BlobFragmentContract fragment = messageFactory.ReadMessage<BlobFragmentContract>(message);
                Information info = this.informationService.AppendFragment(message.GetHeader().GetSenderName(), message.GetHeader().GetReceiverName(), fragment);
                bool flag5 = info != null;
                if (!flag5)
                {
                    return;
                }

                byte[] response = this.customizeHandler.HandleQuery(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), info.InformationType, info.Content);
                // The MessageID is read into a local before Task.Run. SendBlobQueryResult puts it
                // on the last fragment as the sequence number so the requester can match the
                // result to its query.
                int messageID = message.GetHeader().MessageID;
                // The fragmented reply is sent on a thread-pool task, so this thread does not wait
                // for it.
                Task.Run(() => this.SendBlobQueryResult(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), info.InformationType, response, messageID));
                return;
            }
            #endregion

            #region 信息通知
            // The ack goes out before the handler runs, so the sender is acknowledged even when
            // HandleInformation then throws.
            if (message.GetHeader().GetPriority() == messageTypeRoom.InformationNeedAck)
            {
                // The ack header comes from the incoming header and is switched to the Ack code.
                // It has no body; the waiting side matches it by MessageID and reads nothing from
                // it.
                IClientMessage ackHeader = messageFactory.EncryptPayload(message.GetHeader());
                ackHeader.SetPriority(messageTypeRoom.Ack);
                ServerMessage ackMessage = messageFactory.CreateMessage<InviteRequestContract>(ackHeader, null);
                this.messageSender.SendMessage(true, ackMessage, message.GetSourceClientType(), ActionTypeOnChannelIsBusy.Continue);

                BinaryInformationContract binaryInformationContract = messageFactory.ReadMessage<BinaryInformationContract>(message);
                this.customizeHandler.HandleInformation(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), binaryInformationContract.InformationType, binaryInformationContract.Content);
                return;
            }
            #endregion

            #region 请求／响应
            // From here on only Request is handled; any other code is ignored.
            if (message.GetHeader().GetPriority() != messageTypeRoom.Request)
            {
                return;
            }

            IClientMessage responseHeader = messageFactory.EncryptPayload(message.GetHeader());
            responseHeader.SetPriority(messageTypeRoom.Response);
            BinaryInformationContract requestContract = messageFactory.ReadMessage<BinaryInformationContract>(message);
            BinaryInformationContract contract = null;
            // Because of the finally block, a Response is always sent. If HandleQuery throws,
            // contract is still null and the reply has no body, which QueryLocalClient and
            // OnQueryCallback on the requesting side check for. The exception still propagates
            // afterwards.
            try
            {
                byte[] response = this.customizeHandler.HandleQuery(message.GetHeader().GetPayloadText(), message.GetHeader().GetClientType(), requestContract.InformationType, requestContract.Content);
                contract = new BinaryInformationContract(response);
            }
            finally
            {
                ServerMessage engineMessageContract = messageFactory.CreateMessage<BinaryInformationContract>(responseHeader, contract);
                this.messageSender.SendMessage(true, engineMessageContract, message.GetSourceClientType(), ActionTypeOnChannelIsBusy.Continue);
            }
            #endregion
        }

        /// <summary>
        /// Queues the message to the worker threads when TaskQueue mode created a dispatcher, and
        /// otherwise handles it at once on this thread.
        /// </summary>
        private void DispatchMessage(ServerMessage message)
        {
            if (this.messageQueue != null)
            {
                this.messageQueue.Enqueue(message);
            }
            else
            {
                HandleMessage(message);
            }
        }

        /// <summary>
        /// Entry point for every incoming custom message. Each branch uses IsServerUser on the
        /// receiver name to choose local handling or forwarding, and every path returns null. Codes
        /// that match no branch are dropped.
        /// </summary>
        public ServerMessage ProcessMessage(ServerMessage message)
        {
            #region 转发信息
            {
                // Send and post information share one branch. byPost only affects the post flag
                // given to ForwardMessage; local handling is the same for both.
                bool flag = message.GetHeader().GetPriority() == messageTypeRoom.InformationBySend;
                bool flag3;
                if (flag)
                {
                    flag3 = true;
                }
                else
                {
                    flag3 = message.GetHeader().GetPriority() == messageTypeRoom.InformationByPost;
                }
                if (flag3)
                {
                    bool flag4 = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                    if (flag4)
                    {
                        DispatchMessage(message);
                    }
                    else
                    {
                        bool byPost = message.GetHeader().GetPriority() == messageTypeRoom.InformationByPost;
                        ForwardMessage(message, byPost, ActionTypeOnChannelIsBusy.Continue);
                    }
                    return null;
                }
            }
            #endregion

            #region 大容量信息传送
            {
                // The four blob kinds and BlobQuery all route fragment by fragment; reassembly
                // happens only on the local path, in HandleMessage.
                bool flag = message.GetHeader().GetPriority() == messageTypeRoom.BlobInformation
                    || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngine
                    || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineNeedEcho
                    || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineToSpecialDevice
                    || message.GetHeader().GetPriority() == messageTypeRoom.BlobQuery;
                if (flag)
                {
                    bool flag2 = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                    if (flag2)
                    {
                        // The echo variant is handled before its header is rewritten below.
                        if (this.messageQueue != null && message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineNeedEcho)
                        {
                            // Called directly rather than queued, so the fragment is fully handled
                            // before the header rewrite below. Errors are logged by
                            // ProcessQueuedMessage.
                            ProcessQueuedMessage(message);
                        }
                        else
                        {
                            DispatchMessage(message);
                        }
                    }
                    else
                    {
                        // Forwarded blob fragments are always posted, whatever their kind.
                        ForwardMessage(message, true, ActionTypeOnChannelIsBusy.Continue);
                    }

                    // For the echo variant, the same message object is reused as the echo after it
                    // has been delivered or forwarded. For example, a fragment with payload text A
                    // and receiver B becomes an EchoNotify with receiver A and sender B. The echo
                    // is sent once per fragment.
                    bool flag4 = message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineNeedEcho;
                    if (flag4)
                    {
                        string receiverName = message.GetHeader().GetReceiverName();
                        message.GetHeader().SetReceiverName(message.GetHeader().GetPayloadText());
                        message.GetHeader().SetSenderName(receiverName);
                        message.GetHeader().SetPriority(messageTypeRoom.BlobByRapidEngineEchoNotify);
                        this.messageSender.SendToClient(true, message, message.GetHeader().GetClientType(), ActionTypeOnChannelIsBusy.Continue);
                    }
                    return null;
                }
            }
            #endregion

            #region 信息通知
            // Locally addressed acked information goes to HandleMessage, which sends the Ack.
            // Forwarded ones rely on the destination client, whose Ack comes back through the Ack
            // branch below.
            if (message.GetHeader().GetPriority() == messageTypeRoom.InformationNeedAck)
            {
                bool flag = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                if (flag)
                {
                    DispatchMessage(message);
                }
                else
                {
                    ForwardMessage(message, true, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }
            #endregion

            #region 请求／响应
            // A Response for the server is handed to responseQueue, where QueryLocalClient is
            // blocked on its MessageID or a callback is registered for it.
            if (message.GetHeader().GetPriority() == messageTypeRoom.Response)
            {
                bool flag = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                if (flag)
                {
                    responseQueue.PushResponse(message);
                }
                else
                {
                    ForwardMessage(message, true, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }

            // Acks for the server complete the blocking or callback overload of
            // SendCertainlyToLocalClient that sent the matching MessageID.
            if (message.GetHeader().GetPriority() == messageTypeRoom.Ack)
            {
                bool flag = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                if (flag)
                {
                    responseQueue.PushResponse(message);
                }
                else
                {
                    ForwardMessage(message, true, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }

            // Requests addressed to the server are answered by the Request branch of
            // HandleMessage.
            if (message.GetHeader().GetPriority() == messageTypeRoom.Request)
            {
                bool flag = SelneVex.NetServer.IsServerUser(message.GetHeader().GetReceiverName());
                if (flag)
                {
                    DispatchMessage(message);
                }
                else
                {
                    ForwardMessage(message, true, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }
            #endregion

            // Client-time responses are always pushed to the local queue without a receiver check,
            // because only GetClientTime sends the matching request.
            if (message.GetHeader().GetPriority() == messageTypeRoom.GetClientTimeResponse)
            {
                responseQueue.PushResponse(message);
            }

            return null;
        }

        #region SendMessage
        /// <summary>
        /// Sends a message on to another user, or drops it when the receiver is not online
        /// according to the platform-wide user manager.
        /// </summary>
        private void ForwardMessage(ServerMessage message, bool post, ActionTypeOnChannelIsBusy action)
        {
            {
                // This uses platformUserManager, while the SendCertainly and QueryLocalClient
                // methods check the local userManager.
                bool flag = this.platformUserManager.IsUserOnLine(message.GetHeader().GetReceiverName());
                if (!flag)
                {
                    bool flag2;
                    // Blob fragments and acks to an offline user are dropped without raising
                    // TransmitFailed, since neither can be parsed as a whole information contract.
                    if (message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngine)
                    {
                        flag2 = true;
                    }
                    else
                    {
                        flag2 = message.GetHeader().GetPriority() == messageTypeRoom.BlobInformation
                            || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineNeedEcho
                            || message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineToSpecialDevice
                            || message.GetHeader().GetPriority() == messageTypeRoom.BlobQuery
                            || message.GetHeader().GetPriority() == messageTypeRoom.Ack;
                    }
                    bool flag3 = flag2;
                    if (!flag3)
                    {
                        // Only bodies that parse as BinaryInformationContract reach this point:
                        // send and post information, NeedAck, Request and Response. The failed
                        // Information carries the payload text, the intended receiver and the
                        // parsed type and content.
                        BinaryInformationContract binaryInformationContract = messageFactory.ReadMessage<BinaryInformationContract>(message);
                        Information arg = new Information(message.GetHeader().GetPayloadText(), message.GetHeader().GetReceiverName(), binaryInformationContract.InformationType, binaryInformationContract.Content);
                        bool flag4 = this.transmitFailed != null;
                        if (flag4)
                        {
                            this.transmitFailed(arg);
                        }
                    }
                    return;
                }
                // Only the special-device blob needs its address rewritten; every other kind is
                // sent as it is, honouring the post flag.
                bool flag6 = message.GetHeader().GetPriority() == messageTypeRoom.BlobByRapidEngineToSpecialDevice;
                if (!flag6)
                {
                    this.messageSender.SendMessage(post, message, action);
                    return;
                }
                string loginID = message.GetHeader().GetReceiverName();
                ClientType? clientType = null;
                // The receiver name carries a login ID qualified by device type. If no client type
                // can be parsed from it, the fragment is dropped and nothing is raised.
                string clientLoginID = MSideHelper.ParseLoginID(loginID, out clientType);
                bool flag5 = !clientType.HasValue;
                if (flag5)
                {
                    return;
                }
                // The fragment is readdressed to the plain login ID and relabelled as an ordinary
                // rapid-engine blob before it is sent to that one device type.
                message.GetHeader().SetReceiverName(clientLoginID);
                message.GetHeader().SetPriority(messageTypeRoom.BlobByRapidEngine);
                this.messageSender.SendMessage(post, message, new ClientType?(clientType.Value), action);
            }
        }

        /// <summary>
        /// Sends a blob query answer in fixed 1200-byte chunks, marked as coming from the server
        /// side. For example, a 3000-byte answer goes out as fragments of 1200, 1200 and 600 bytes,
        /// and the last one carries messageID.
        /// </summary>
        private void SendBlobQueryResult(string loginId, ClientType clientType, int informationType, byte[] data, int messageID)
        {
            this.SendBlobFragments(ClientType.ServerSide, loginId, informationType, data, 1200, messageTypeRoom.BlobQueryResult, new int?(messageID), new ClientType?(clientType), null);
        }
        #endregion

        /// <summary>
        /// Wraps the data and tag into one serialized BlobAndTagContract and sends it as
        /// rapid-engine fragments, with sendCount in the information type slot. clientType selects
        /// the SendMessage path.
        /// </summary>
        internal void SendBlobWithTag(ClientType source, string loginId, int sendCount, byte[] data, string tag, int chunckLength, ClientType? clientType = null)
        {
            BlobAndTagContract contract = new BlobAndTagContract(data, tag);
            byte[] dataAndTag = CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(contract);
            this.SendBlobFragments(source, loginId, sendCount, dataAndTag, chunckLength, messageTypeRoom.BlobByRapidEngine, null, clientType, null);
        }

        /// <summary>
        /// Same wrapping as SendBlobWithTag, but recipientType makes every fragment go through
        /// SendToClient to that client type.
        /// </summary>
        internal void SendTaggedBlob(ClientType source, string loginId, ClientType recipientType, int sendCount, byte[] data, string tag, int chunckLength)
        {
            BlobAndTagContract contract = new BlobAndTagContract(data, tag);
            byte[] dataAndTag = CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(contract);
            this.SendBlobFragments(source, loginId, sendCount, dataAndTag, chunckLength, messageTypeRoom.BlobByRapidEngine, null, null, new ClientType?(recipientType));
        }

        /// <summary>
        /// Fire-and-forget send: it is not posted and has no acknowledgement. A null clientType
        /// leaves the choice of device to the sender.
        /// </summary>
        public void Send(string loginId, int informationType, byte[] content, ClientType? clientType = null)
        {
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageTypeRoom.InformationBySend, new BinaryInformationContract(informationType, content), loginId);
            this.messageSender.SendMessage(false, message, clientType, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Blocking acknowledged send. It throws if the user is not online locally, then waits on
        /// responseQueue for the Ack with this message's ID; the ack's content is discarded.
        /// </summary>
        public void SendCertainlyToLocalClient(string loginId, int informationType, byte[] content, ClientType clientType)
        {
            bool flag = !this.userManager.IsUserOnLine(loginId);
            if (flag)
            {
                throw new Exception(string.Format(StringTable.Get(9208), loginId));
            }
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageTypeRoom.InformationNeedAck, new BinaryInformationContract(informationType, content), loginId);
            this.messageSender.SendMessage(false, message, new ClientType?(clientType), ActionTypeOnChannelIsBusy.Continue);
            this.responseQueue.PickupResponse(messageTypeRoom.Ack, message.GetHeader().MessageID);
        }

        /// <summary>
        /// 发送一条信息给某个客户端，对方确认收到后（或失败时）回调handler。
        /// </summary>
        public void SendCertainlyToLocalClient(string loginId, int informationType, byte[] content, ClientType clientType, ResultHandler handler, object tag)
        {
            bool flag = !this.userManager.IsUserOnLine(loginId);
            if (flag)
            {
                throw new Exception(string.Format(StringTable.Get(9208), loginId));
            }
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageTypeRoom.InformationNeedAck, new BinaryInformationContract(informationType, content), loginId);
            // The callback is registered before the message is sent, so an ack that arrives
            // quickly still finds it.
            this.responseQueue.RegisterCallback(messageTypeRoom.Ack, message.GetHeader().MessageID, new CompletionCallback(OnAckCallback), new CallbackState<ResultHandler>(handler, tag));
            this.messageSender.SendMessage(false, message, new ClientType?(clientType), ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Reports success as "no error" from the response queue and passes the caller's tag
        /// through unchanged. A null handler is skipped.
        /// </summary>
        private void OnAckCallback(Exception error, ServerMessage response, object state)
        {
            CallbackState<ResultHandler> callbackState = (CallbackState<ResultHandler>)state;
            bool flag = callbackState.Handler != null;
            if (flag)
            {
                callbackState.Handler(error == null, callbackState.Tag);
            }
        }

        /// <summary>
        /// byPost chooses both the message code and the post flag. The result is whatever
        /// SendMessage returns.
        /// </summary>
        public bool Send(string loginId, int informationType, byte[] content, bool byPost, ActionTypeOnChannelIsBusy action, ClientType? clientType = null)
        {
            int messageType = byPost ? messageTypeRoom.InformationByPost : messageTypeRoom.InformationBySend;
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageType, new BinaryInformationContract(informationType, content), loginId);
            return this.messageSender.SendMessage(byPost, message, clientType, action);
        }

        /// <summary>
        /// Blocking query to a locally connected client, waiting on the Response with this
        /// message's ID. A reply without a BinaryInformationContract raises HandingException with
        /// the login ID and information type.
        /// </summary>
        public byte[] QueryLocalClient(string loginId, int informationType, byte[] content, ClientType clientType)
        {
            bool flag = !this.userManager.IsUserOnLine(loginId);
            if (flag)
            {
                throw new Exception(string.Format(StringTable.Get(9208), loginId));
            }
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageTypeRoom.Request, new BinaryInformationContract(informationType, content), loginId);
            this.messageSender.SendMessage(false, message, new ClientType?(clientType), ActionTypeOnChannelIsBusy.Continue);
            ServerMessage response = this.responseQueue.PickupResponse(messageTypeRoom.Response, message.GetHeader().MessageID);
            BinaryInformationContract binaryInformationContract = messageFactory.ReadMessage<BinaryInformationContract>(response);
            bool flag2 = binaryInformationContract == null;
            if (flag2)
            {
                string message2 = string.Format(StringTable.Get(9296), loginId, informationType);
                throw new HandingException(message2);
            }
            return binaryInformationContract.Content;
        }

        /// <summary>
        /// The combined login ID (login ID plus device type) goes to QueueMessage, while the
        /// message body itself is addressed to the plain destLoginID. serviceName takes the place
        /// that other methods fill with the StringTable entry. The do/while(false) loop runs
        /// exactly once.
        /// </summary>
        public bool Post(string destLoginID, ClientType destDevicetype, int messageType, byte[] content, string serverPacketName, string serviceName, int targetServiceMessageType, bool fireExceptionForUnlogin)
        {
            string destIDString;
            do
            {
                destIDString = MSideHelper.ConstructLoginID(destLoginID, destDevicetype);
            }
            while (false);
            var message = messageFactory.CreateMessage<BinaryInformationContract>(serviceName, messageTypeRoom.InformationBySend, new BinaryInformationContract(messageType, content), destLoginID);
            return messageSender.QueueMessage(message, destIDString, serverPacketName, targetServiceMessageType, fireExceptionForUnlogin);
        }

        /// <summary>
        /// Asynchronous form of QueryLocalClient. The callback is registered before sending, and
        /// the same online check throws first.
        /// </summary>
        public void QueryLocalClient(string loginId, int informationType, byte[] content, ClientType clientType, CallbackHandler handler, object tag)
        {
            bool flag = !this.userManager.IsUserOnLine(loginId);
            if (flag)
            {
                throw new Exception(string.Format(StringTable.Get(9208), loginId));
            }
            ServerMessage message = messageFactory.CreateMessage<BinaryInformationContract>(StringTable.Get(2232), messageTypeRoom.Request, new BinaryInformationContract(informationType, content), loginId);
            this.responseQueue.RegisterCallback(messageTypeRoom.Response, message.GetHeader().MessageID, new CompletionCallback(OnQueryCallback), new CallbackState<CallbackHandler>(handler, tag));
            this.messageSender.SendMessage(false, message, new ClientType?(clientType), ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// A successful reply without a contract is turned into a HandingException. The handler
        /// then gets that error and null content, or the reply content and no error.
        /// </summary>
        private void OnQueryCallback(Exception error, ServerMessage response, object state)
        {
            CallbackState<CallbackHandler> callbackState = (CallbackState<CallbackHandler>)state;

            byte[] p = null;
            bool flag = error == null;
            if (flag)
            {
                BinaryInformationContract binaryInformationContract = messageFactory.ReadMessage<BinaryInformationContract>(response);
                bool flag2 = binaryInformationContract == null;
                if (flag2)
                {
                    error = new HandingException(StringTable.Get(9428));
                }
                else
                {
                    p = binaryInformationContract.Content;
                }
            }
            bool flag3 = callbackState.Handler != null;
            if (flag3)
            {
                callbackState.Handler(error, p, callbackState.Tag);
            }
        }

        /// <summary>
        /// Returns null for an unknown user. Otherwise it sends a time request to the first entry
        /// of DeviceTypeList and blocks until the matching GetClientTimeResponse is pushed by
        /// ProcessMessage.
        /// </summary>
        public DateTime? GetClientTime(string loginId)
        {
            UserData userData = userManager.GetUserData(loginId);
            if (userData == null)
            {
                return null;
            }

            ServerMessage message = messageFactory.CreateMessage<InviteRequestContract>(StringTable.Get(2232), messageTypeRoom.GetClientTimeRequest, null, loginId);
            messageSender.SendMessage(false, message, userData.DeviceTypeList[0], ActionTypeOnChannelIsBusy.Continue);
            ServerMessage response = responseQueue.PickupResponse(messageTypeRoom.GetClientTimeResponse, message.GetHeader().MessageID);
            ResGetTimeContract resGetTimeContract = messageFactory.ReadMessage<ResGetTimeContract>(response);
            return resGetTimeContract.Time;
        }

        /// <summary>
        /// 将大容量数据分块发送给指定用户
        /// </summary>
        public void SendBlob(string loginId, int informationType, byte[] data, int chunckLength, ClientType? clientType = null)
        {
            // Plain server-side blob send: it has no sequence number, and the fragments are
            // reassembled by the receiver as BlobInformation.
            this.SendBlobFragments(ClientType.ServerSide, loginId, informationType, data, chunckLength, messageTypeRoom.BlobInformation, null, clientType, null);
        }

        /// <summary>
        /// Splits data into chunkLength pieces and sends each as a BlobFragmentContract sharing one
        /// blob ID. A null or empty payload, a null login ID or an offline user returns silently; a
        /// chunk length of zero throws ArgumentException.
        /// </summary>
        private void SendBlobFragments(ClientType sourceType, string loginId, int informationType, byte[] data, int chunkLength, int messageType, int? sequenceNumber, ClientType? clientType = null, ClientType? recipientType = null)
        {
            bool flag = data == null;
            if (flag)
            {
                return;
            }
            bool flag2 = data.Length == 0;
            if (flag2)
            {
                return;
            }
            bool flag3 = loginId == null;
            if (flag3)
            {
                return;
            }
            bool flag4 = !platformUserManager.IsUserOnLine(loginId);
            if (flag4)
            {
                return;
            }
            if (chunkLength == 0)
            {
                throw new ArgumentException(StringTable.Get(9552));
            }
            // Interlocked gives concurrent senders distinct IDs. After int.MaxValue the counter
            // wraps to negative values.
            int blobID = Interlocked.Increment(ref blobIdCounter);
            // This rounds up. For example, 2500 bytes with chunkLength 1000 gives 2 full fragments
            // plus a remainder of 500, so 3 fragments, and the last array is 2500 - 2*1000 = 500
            // bytes.
            int fragmentCount = data.Length / chunkLength;
            bool flag5 = data.Length % chunkLength > 0;
            if (flag5)
            {
                fragmentCount++;
            }
            for (int i = 0; i < fragmentCount; i++)
            {
                byte[] array = null;
                bool flag6 = i < fragmentCount - 1;
                if (flag6)
                {
                    array = new byte[chunkLength];
                }
                else
                {
                    array = new byte[data.Length - i * chunkLength];
                }
                Buffer.BlockCopy(data, i * chunkLength, array, 0, array.Length);
                // Each fragment carries the blob ID, the information type, its index, its bytes
                // and whether it is the last one; the receiver needs these to put the blob back
                // together.
                BlobFragmentContract contract = new BlobFragmentContract(blobID, informationType, i, array, i == fragmentCount - 1);
                ServerMessage message = messageFactory.CreateMessage<BlobFragmentContract>(StringTable.Get(2232), messageType, contract, loginId);
                message.GetHeader().SetClientType(sourceType);
                // The sequence number goes only on the last fragment, the one that completes the
                // blob on the receiving side.
                bool flag8 = i == fragmentCount - 1 && sequenceNumber.HasValue;
                if (flag8)
                {
                    message.GetHeader().SetSequenceNumber(sequenceNumber.Value);
                }
                // Without recipientType, fragments go through SendMessage with the optional
                // clientType; with it, they go to that client type through SendToClient.
                bool flag7 = !recipientType.HasValue;
                if (flag7)
                {
                    this.messageSender.SendMessage(true, message, clientType, ActionTypeOnChannelIsBusy.Continue);
                }
                else
                {
                    this.messageSender.SendToClient(true, message, recipientType.Value, ActionTypeOnChannelIsBusy.Continue);
                }
            }
        }

        #endregion
        #region 大文件、大容量数据传送
        /// <summary>
        /// Shared by every blob sent from this controller. It starts at 0, so the first blob ID is
        /// 1.
        /// </summary>
        private int blobIdCounter = 0;

        #endregion
    }
}
