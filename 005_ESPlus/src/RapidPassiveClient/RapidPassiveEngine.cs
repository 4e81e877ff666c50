/*
 * Builds a client that keeps one TCP connection to a server and hangs messaging, file transfer,
 * P2P, contacts and dynamic group parts off it, then logs on and keeps the session alive.
 * Initialize and QueryBeforeLogin both create a fresh connection, response tracker, request
 * context and six message type rooms. They wire handlers into a dispatcher that the connection
 * feeds through a notifier chain; Initialize keeps that graph after a successful logon, while
 * QueryBeforeLogin tears it down after one query. The heartbeat span, response timeout, proxy, P2P
 * address and auto-reconnect settings must be set before Initialize, because their setters throw
 * once initialized if the value changes. Connection and contacts events then drive the private
 * handlers, and Close undoes the setup.
 */
using System;
using System.Threading.Tasks;
using ESPlus;
using ESPlus.Rapid;
using ESPlus.Advanced;
using ESPlus.Application;
using ESPlus.Application.Contacts;
using ESPlus.Application.Contacts.Passive;
using ESPlus.Application.DynamicGroup;
using ESPlus.Application.DynamicGroup.Passive;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Passive;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Passive;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.Application.P2PSession;
using ESPlus.Application.P2PSession.Passive;
using ESPlus.Core;
using SelneVex;
using SelneVex.Engine.Tcp.Passive;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using FileTransfer.Controllers;
using FileTransfer.Messaging;
using FileTransfer3;
using App.FileTransfer;
using P2PMessageProcessing;
using P2PSessionControl;
using GroupClient;
using Messaging.Routing;
using Relay.Client;
using EmbeddedTextCodec;

namespace RapidPassiveClient
{
    /// <summary>
    /// 被动模式引擎。
    /// </summary>
    internal class RapidPassiveEngine : IRapidPassiveEngine
    {
        #region Fields
        /// <summary>
        /// Receives the chosen logger in Initialize and raises ConnectionRebuildStart,
        /// RelogonCompleted and ConnectionInterrupted through its Action method.
        /// </summary>
        EventSafeTrigger trigger = new EventSafeTrigger();
        /// <summary>
        /// Created and started only when SecurityLogEnabled is true at the moment a logon succeeds.
        /// </summary>
        BasicMessenger basicMessenger;
        /// <summary>
        /// Copied from the logon response; while false the P2PController getter throws.
        /// </summary>
        bool p2pEnabled = false;
        /// <summary>
        /// The single connection; each Initialize or QueryBeforeLogin call replaces it. It is null
        /// before either call, which ServerAddress and Connected check and which makes Close return
        /// early.
        /// </summary>
        Connection.ListenSettings terminalConnection;
        HeartBeatSender heartBeatEngine;
        /// <summary>
        /// Built with an offset of 0 or 10 during setup, shared with the receive dispatcher, and
        /// disposed by ReleaseParts.
        /// </summary>
        CountingResponseTracker responseTracker;
        /// <summary>
        /// Holds the six receive handlers; the room manager registers every room's keys into it,
        /// and the connection's notifier chain ends in it.
        /// </summary>
        IKeyRangeSink receiveMessageDispatcher;
        FileTransfer5.FileTransferManager fileTransferManager;
        FileTransceiver2 fileTransceiver;
        /// <summary>
        /// Set only at the end of a successful Initialize and cleared by Close. It backs IsClosed
        /// and CurrentUserID and guards the configuration setters.
        /// </summary>
        bool m_initialized = false;
        /// <summary>
        /// Kept so terminalConnection_Reconnected can log on again with the same password.
        /// </summary>
        string m_logonPassword;

        /// <summary>
        /// Passed to nearly every part built in setup, in roles such as transport, request builder,
        /// serializer and RPC invoker; GetPassiveContext returns it.
        /// </summary>
        ClientContext clientContext;

        string m_logPath;
        IAgileLogger m_logger;
        bool m_securityLogEnabled = false;

        /// <summary>
        /// Performs logon, pre-logon queries and heartbeats, and is exposed as BasicOutter.
        /// </summary>
        ChannelClient peerProxy;
        /// <summary>
        /// Sends custom messages for every SendMessage overload and is exposed as CustomizeOutter.
        /// </summary>
        OutboundChannel cookieMaintainer;
        FileTransferController fileEngine;
        /// <summary>
        /// Stays null unless every P2P condition in Initialize holds, so Close and
        /// contactsManagementEngine_ContactsOffline check it for null.
        /// </summary>
        ConnectionContext p2pEngine;
        ContactsService contactsManagementEngine;
        DynamicGroupClient dynamicGroupManagementEngine;

        /// <summary>
        /// Handed to HeartBeatSender during setup, except that a pending reply forces a span of 0.
        /// </summary>
        int m_heartBeatSpanInSecs;  
        int m_waitResponseTimeoutInSecs;
        Sock5ProxyInfo m_sock5ProxyInfo;

        string m_systemToken;
        string m_currentUserID;
        AgileIPE p2pServerAddress;
        /// <summary>
        /// When true, setup turns off the async receive queue, uses a heartbeat span of 0 and skips
        /// P2P. It also gives a tracker offset of 0 when CheckResponseTTL4Query is set. It only has
        /// an effect if set before setup.
        /// </summary>
        bool m_replyPending;
        /// <summary>
        /// Applied to the connection only as the last step of a successful Initialize; the
        /// connection keeps it false during setup and logon.
        /// </summary>
        bool m_autoReconnect=false;
        /// <summary>
        /// Read during setup for the tracker offset, file options, async queue, P2P gate, write
        /// timeout and send buffer settings.
        /// </summary>
        AdvancedOptions advanced;
        #endregion Fields

        #region Events

        /// <summary>
        /// 与服务器连接意外中断时触发的事件。
        /// </summary>
        public event CbGeneric ConnectionInterrupted;

        /// <summary>
        /// 连接重建开始时。
        /// </summary>
        public event CbGeneric ConnectionRebuildStart;

        /// <summary>
        /// 自动重新登陆完成后触发。
        /// </summary>
        public event CbGeneric<LogonResponse> RelogonCompleted;

        /// <summary>
        /// 接收外部消息的事件。
        /// </summary>
        public event CbGeneric<string, int, byte[], string> MessageReceived;

        internal ClientContext GetPassiveContext()
        {
            return this.clientContext;
        }

        #endregion Events

        #region IAgileEngine 成员

        /// <summary>
        /// True before Initialize succeeds, after a failed logon, and after Close.
        /// </summary>
        public bool IsClosed
        {
            get { return !this.m_initialized; }
        }

        /// <summary>
        /// The connection field survives QueryBeforeLogin and a failed logon, so this still reads
        /// the address from that connection afterwards.
        /// </summary>
        public AgileIPE ServerAddress
        {
            get
            {
                if (this.terminalConnection == null)
                    return null;

                return this.terminalConnection.GetServerAddress();
            }
        }

        /// <summary>
        /// Reports false while no connection object exists; otherwise asks the connection.
        /// </summary>
        public bool Connected
        {
            get
            {
                bool b = false;
                if (this.terminalConnection != null)
                    b = this.terminalConnection.IsConnected();
                return b;
            }
        }

        public string LogFilePath
        {
            get { return this.m_logPath; }
            set { this.m_logPath = value; }
        }

        /// <summary>
        /// Write-only. If left null, Initialize picks a file logger when LogFilePath is set and an
        /// empty logger otherwise.
        /// </summary>
        public IAgileLogger Logger
        {
            set { this.m_logger = value; }
        }

        public bool SecurityLogEnabled
        {
            get { return this.m_securityLogEnabled; }
            set { this.m_securityLogEnabled = value; }
        }

        public IBasicOutter BasicOutter
        {
            get { return this.peerProxy; }
        }

        public ICustomizeOutter CustomizeOutter
        {
            get { return this.cookieMaintainer; }
        }

        public IFileOutter FileOutter
        {
            get { return this.fileEngine; }
        }

        /// <summary>
        /// Passing the check does not ensure a value: the result is still null when the advanced
        /// P2P option is off, a reply is pending, or no P2P server address is known at logon.
        /// </summary>
        public IP2PController P2PController
        {
            get
            {
                if (!this.p2pEnabled)
                {
                    throw new Exception("P2P服务没有开启。需要设置P2PEnabled=ture开启它！");
                }

                return this.p2pEngine;
            }
        }

        public IContactsOutter ContactsOutter
        {
            get { return contactsManagementEngine; }
        }

        public IDynamicGroupOutter DynamicGroupOutter
        {
            get { return this.dynamicGroupManagementEngine; }
        }

        public int HeartBeatSpanInSecs
        {
            get { return this.m_heartBeatSpanInSecs; }
            // Setting the same value after initialization is allowed. For example, with a span of
            // 10, setting 10 succeeds while setting 20 throws.
            set 
            {
                if (this.m_initialized && value != this.m_heartBeatSpanInSecs)
                {
                    throw new Exception("引擎已经立即关闭掉，不能使用！");
                }
                this.m_heartBeatSpanInSecs = value; 
            }
        }

        public int WaitResponseTimeoutInSecs
        {
            get { return this.m_waitResponseTimeoutInSecs; }
            set 
            { 
                if (this.m_initialized && value != this.m_waitResponseTimeoutInSecs)
                {
                    throw new Exception("引擎已经立即关闭掉，不能使用！");
                }
                this.m_waitResponseTimeoutInSecs = value; 
            }
        }

        public Sock5ProxyInfo Sock5ProxyInfo
        {
            get { return this.m_sock5ProxyInfo; }
            set
            {
                if (this.m_initialized && value != this.m_sock5ProxyInfo)
                {
                    throw new Exception("引擎已经立即关闭掉，不能使用！");
                }
                this.m_sock5ProxyInfo = value;
            }
        }

        public string SystemToken
        {
            get { return this.m_systemToken; }
            set { this.m_systemToken = value; }
        }

        public string CurrentUserID
        {
            get 
            {
                // The user ID is stored just before the initialized flag in Initialize, so this
                // throws before a successful logon and again after Close.
                if (!this.m_initialized)
                {
                    throw new Exception("引擎未关闭，因此不能获取用户标识！");
                }

                return this.m_currentUserID; 
            }
        }

        public AgileIPE P2PServerAddress
        {
            get { return this.p2pServerAddress; }
            // If this is still null when the logon response asks for the server to be used as P2P
            // server, Initialize fills it with the server's IP and its port plus one.
            set
            {
                if (this.m_initialized && value != this.p2pServerAddress)
                {
                    throw new Exception("引擎已经立即关闭掉，不能使用！");
                }
                this.p2pServerAddress = value;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// 当前包通道是否繁忙。
        /// </summary>
        public bool ChannelIsBusy
        {
            // Reads the connection directly, so Initialize or QueryBeforeLogin must already have
            // created it. Busy state is tuned through the advanced UncompletedSendingCount4Busy
            // value given in setup.
            get
            {
                return this.terminalConnection.ChannelIsBusy;
            }
        }

        public bool GetReplyPending()
        {
            return this.m_replyPending;
        }

        /// <summary>
        /// Has no initialization guard; it only shapes parts built by a later Initialize or
        /// QueryBeforeLogin.
        /// </summary>
        public void SetReplyPending(bool a)
        {
            this.m_replyPending = a;
        }

        /// <summary>
        /// 是否自动重连。
        /// </summary>
        public bool AutoReconnect
        {
            get { return this.m_autoReconnect; }
            // Guarded like the other settings; the value reaches the connection only after a
            // successful logon.
            set
            {
                if (this.m_initialized && value != this.m_autoReconnect)
                {
                    throw new Exception("引擎已经立即关闭掉，不能使用！"); 
                }
                this.m_autoReconnect = value; 
            }
        }

        public AdvancedOptions Advanced
        {
            get { return this.advanced; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// 初始化引擎并登陆，返回登陆结果。
        /// </summary>
        public LogonResponse Initialize(string userID, string logonPassword, string serverIP, int serverPort, ICustomizeHandler customizeHandler)
        {
            // An empty or null user ID is rejected, and so are IDs beginning with either of two
            // reserved prefixes. The prefixes and messages are read from embedded text.
            if (string.IsNullOrEmpty(userID))
            {
                throw new Exception(EmbeddedTextLoader.ReadEmbeddedString(1398));
            }
            if (userID.StartsWith(EmbeddedTextLoader.ReadEmbeddedString(1444)))
            {
                throw new Exception(EmbeddedTextLoader.ReadEmbeddedString(1450));
            }
            if (userID.StartsWith(EmbeddedTextLoader.ReadEmbeddedString(1504)))
            {
                throw new Exception(EmbeddedTextLoader.ReadEmbeddedString(1510));
            }

            // An explicitly set logger wins. Otherwise LogFilePath selects a file logger with a
            // 1048576-byte (1 MiB) change-file length, and no path selects an empty logger.
            if (this.m_logger == null)
            {
                if (this.m_logPath == null)
                {
                    this.m_logger = new EmptyAgileLogger();
                }
                else
                {
                    FileAgileLogger fileLogger = new FileAgileLogger(this.m_logPath);
                    fileLogger.MaxLength4ChangeFile = 1048576L;
                    this.m_logger = fileLogger;
                }
            }
            // The event trigger shares the engine logger so failures while raising events go to
            // the same log.
            this.trigger.AgileLogger = this.m_logger;
            this.m_logonPassword = logonPassword;

            // The same channel message object is given to the logon handler and to the progress
            // notifier on the receive side.
            DefaultChannelMessage channelMessage = new DefaultChannelMessage();
            this.terminalConnection = ConnectionFactory.Create(ConnectionMode.Tcp);

            // The tracker offset is 0 only when CheckResponseTTL4Query is on and a reply is
            // pending; in every other case it is 10. For example, a pending reply with the check
            // off still gives 10.
            int responseOffset;
            if (this.advanced.CheckResponseTTL4Query && this.m_replyPending)
            {
                responseOffset = 0;
            }
            else
            {
                responseOffset = 10;
            }
            this.responseTracker = new CountingResponseTracker(responseOffset, this.m_waitResponseTimeoutInSecs);
            this.responseTracker.SetConnection(this.terminalConnection);
            RequestHandler logonHandler = new LogonHandler(this.terminalConnection, channelMessage, null);
            // Every outgoing part below sends through this one request context, which pairs the
            // tracker with the logon handler.
            RequestContext requestContext = new RequestContext(this.responseTracker, logonHandler);

            // Each room is initialized before the handlers and the room manager read it.
            BasicMessageTypeRoom basicMessageTypeRoom = new BasicMessageTypeRoom();
            basicMessageTypeRoom.Initialize();
            CustomizeMessageTypeRoom customizeMessageTypeRoom = new CustomizeMessageTypeRoom();
            customizeMessageTypeRoom.Initialize();
            FileMessageTypeRoom fileMessageTypeRoom = new FileMessageTypeRoom();
            fileMessageTypeRoom.Initialize();
            P2PSessionMessageTypeRoom p2pSessionMessageTypeRoom = new P2PSessionMessageTypeRoom();
            p2pSessionMessageTypeRoom.Initialize();
            ContactsMessageTypeRoom contactsMessageTypeRoom = new ContactsMessageTypeRoom();
            contactsMessageTypeRoom.Initialize();
            DynamicGroupMessageTypeRoom dynamicGroupMessageTypeRoom = new DynamicGroupMessageTypeRoom();
            dynamicGroupMessageTypeRoom.Initialize();

            this.peerProxy = new ChannelClient();
            this.peerProxy.MessageTypes = basicMessageTypeRoom;
            this.peerProxy.Channel = requestContext;
            this.peerProxy.Transport = this.clientContext;
            // A disconnect reported by the basic channel schedules Close on the thread pool.
            this.peerProxy.AddDisconnectedHandler(new CbGeneric(this.peerProxy_Disconnected));
            this.peerProxy.SetUserName(userID);
            // Built here but started only after logon succeeds; a pending reply gives it a span of
            // 0.
            this.heartBeatEngine = new HeartBeatSender(this.peerProxy, this.m_replyPending ? 0 : this.m_heartBeatSpanInSecs);

            BasicMessageHandler basicMessageHandler = new BasicMessageHandler();
            basicMessageHandler.SetBasicOutter(this.peerProxy);
            basicMessageHandler.SetMessageTypes(basicMessageTypeRoom);
            basicMessageHandler.SetContext(this.clientContext);
            basicMessageHandler.SetConnection(this.terminalConnection);
            basicMessageHandler.SetRequestContext(requestContext);

            this.cookieMaintainer = new OutboundChannel();
            this.cookieMaintainer.Connection = requestContext;
            this.cookieMaintainer.RequestBuilder = this.clientContext;
            this.cookieMaintainer.MessageTypes = customizeMessageTypeRoom;
            this.cookieMaintainer.SetTarget(userID);

            CustomizeMessageHandler customizeMessageHandler = new CustomizeMessageHandler();
            customizeMessageHandler.SetContext(this.clientContext);
            // Only this setup path attaches the caller's custom handler; QueryBeforeLogin leaves
            // it unset.
            customizeMessageHandler.SetCustomizeHandler(customizeHandler);
            customizeMessageHandler.SetOutter(this.cookieMaintainer);
            customizeMessageHandler.SetMessageTypes(customizeMessageTypeRoom);
            customizeMessageHandler.SetRequestContext(requestContext);
            // Incoming custom messages are forwarded to the public MessageReceived event.
            customizeMessageHandler.MessageReceived += new CbGeneric<string, int, byte[], string>(this.customizeMessageHandler_MessageReceived);

            // Created whether or not P2P is used; it is handed to the P2P engine only if that
            // engine is started after logon.
            P2PSessionController p2pSessionController = new P2PSessionController(requestContext, this.clientContext, p2pSessionMessageTypeRoom);
            p2pSessionController.SetRemoteUserId(userID);
            P2PMessageProcessor p2pMessageProcessor = new P2PMessageProcessor();
            p2pMessageProcessor.SetMessageTypes(p2pSessionMessageTypeRoom);
            p2pMessageProcessor.Serializer(this.clientContext);
            p2pMessageProcessor.SessionHandler(p2pSessionController);

            this.fileTransferManager = new FileTransfer5.FileTransferManager();
            this.fileTransferManager.SetLogger(this.m_logger);
            this.fileTransceiver = new FileTransceiver2();
            this.fileTransceiver.SetLogger(this.m_logger);
            // File parts get the resumed-file TTL, a block size of 1048576 bytes and the
            // UseWorkThreadPool flag from the advanced options.
            this.fileTransferManager.TTL4ResumedFileItem = this.advanced.TempFile4ResumedTTL;
            this.fileTransceiver.SetFileStorage(requestContext);
            this.fileTransceiver.SetContext(this.clientContext);
            this.fileTransceiver.SetBlockSize(1048576);
            this.fileTransceiver.SetPaused(this.advanced.UseWorkThreadPool);
            this.fileTransceiver.Initialize(userID, fileMessageTypeRoom.FilePackageData);

            this.fileEngine = new FileTransferController();
            this.fileEngine.SetZeroSpeedCheckSpan(this.advanced.CheckFileZeroSpeedSpanInSecs);
            this.fileEngine.SetLogger(this.m_logger);
            this.fileEngine.SetMessageTypes(fileMessageTypeRoom);
            this.fileEngine.SetContext(this.clientContext);
            this.fileEngine.SetSender(requestContext);
            this.fileEngine.SetFileTransferManager(this.fileTransferManager);
            this.fileEngine.SetFileTransceiver(this.fileTransceiver);
            // The controller depends on the manager and transceiver above, so those must be
            // configured first.
            this.fileEngine.Initialize(userID);

            MessageProcessor fileMessageProcessor = new MessageProcessor();
            fileMessageProcessor.SetMessageTypes(fileMessageTypeRoom);
            fileMessageProcessor.SetContext(this.clientContext);
            fileMessageProcessor.SetFileTransceiver(this.fileTransceiver);
            fileMessageProcessor.SetFileTransferManager(this.fileTransferManager);
            fileMessageProcessor.SetFileController(this.fileEngine);

            this.contactsManagementEngine = new ContactsService();
            this.contactsManagementEngine.SetRequestContext(requestContext);
            this.contactsManagementEngine.SetContext(this.clientContext);
            this.contactsManagementEngine.SetMessageTypes(contactsMessageTypeRoom);
            this.contactsManagementEngine.SetConnection(this.terminalConnection);
            // A contact going offline is forwarded to the file parts and, if present, the P2P
            // engine.
            this.contactsManagementEngine.ContactsOffline += new CbGeneric<string>(this.contactsManagementEngine_ContactsOffline);
            this.contactsManagementEngine.SetCurrentUserID(userID);

            DynamicGroupMessageHandler dynamicGroupMessageHandler = new DynamicGroupMessageHandler();
            dynamicGroupMessageHandler.SetContactsMessageTypes(contactsMessageTypeRoom);
            dynamicGroupMessageHandler.SetContactsService(this.contactsManagementEngine);
            dynamicGroupMessageHandler.SetContext(this.clientContext);

            this.dynamicGroupManagementEngine = new DynamicGroupClient();
            this.dynamicGroupManagementEngine.SetMessageSender(requestContext);
            this.dynamicGroupManagementEngine.SetRpcInvoker(this.clientContext);
            this.dynamicGroupManagementEngine.SetMessageTypes(dynamicGroupMessageTypeRoom);
            this.dynamicGroupManagementEngine.SetConnection(this.terminalConnection);
            // The group client is started with the user ID before the connection logs on.
            this.dynamicGroupManagementEngine.Start(userID);

            RoomMessageHandler roomMessageHandler = new RoomMessageHandler();
            roomMessageHandler.SetMessageTypes(dynamicGroupMessageTypeRoom);
            roomMessageHandler.SetContext(this.clientContext);
            roomMessageHandler.SetDynamicGroupClient(this.dynamicGroupManagementEngine);

            // The handler array order matches the order the dispatcher receives them in; each
            // handler shares the request context and client context.
            HandlerBase[] handlers = new HandlerBase[]{
            basicMessageHandler, customizeMessageHandler,
            p2pMessageProcessor, fileMessageProcessor,
            dynamicGroupMessageHandler, roomMessageHandler };
            this.receiveMessageDispatcher = new IKeyRangeSink(handlers, this.responseTracker);
            // The async receive queue runs only when the advanced option is on and no reply is
            // pending. For example, with the option on and a pending reply it stays off.
            this.receiveMessageDispatcher.SetAsyncQueueEnabled(this.advanced.AsynMessageQueueEnabled && !this.m_replyPending);
            this.receiveMessageDispatcher.SetRequestContext(requestContext);
            this.receiveMessageDispatcher.SetLogger(this.m_logger);
            this.receiveMessageDispatcher.Start();

            RoomManager serviceTypeRouter = new RoomManager(new IMessageTypeRoom[]{
            basicMessageTypeRoom, customizeMessageTypeRoom,
            fileMessageTypeRoom, p2pSessionMessageTypeRoom,
            contactsMessageTypeRoom, dynamicGroupMessageTypeRoom }, this.receiveMessageDispatcher);
            // Registers every room's message keys with the dispatcher, so each incoming type can
            // reach its handler.
            serviceTypeRouter.RegisterKeys();

            // The receive path runs connection, then progressNotifier, then ProgressAdapter, then
            // ProcessorResolver, then the dispatcher.
            ProgressNotifier progressNotifier = new ProgressNotifier(new ProgressAdapter(new ProcessorResolver(this.receiveMessageDispatcher)), channelMessage, false);
            progressNotifier.SetLogger(this.m_logger);

            this.terminalConnection.SetLogger(this.m_logger);
            this.terminalConnection.Sock5ProxyInfo = this.m_sock5ProxyInfo;
            this.terminalConnection.SetServerAddress(new AgileIPE(serverIP, serverPort));
            this.terminalConnection.SetContext(this.clientContext);
            this.terminalConnection.SetReceiver(progressNotifier);
            this.terminalConnection.SetMaxMessageLength(GlobalUtil.MaxLengthOfMessage);
            // Kept false through setup and logon; the configured AutoReconnect value is applied
            // only after logon succeeds.
            this.terminalConnection.AutoReconnect = false;
            // A non-positive write timeout becomes -1, and anything else is converted to
            // milliseconds. For example, 0 gives -1 and 5 gives 5000.
            this.terminalConnection.SetWriteTimeout(this.advanced.WriteTimeoutInSecs<=0?-1:this.advanced.WriteTimeoutInSecs*1000);
            this.terminalConnection.SocketSendBuffSize = this.advanced.SocketSendBuffSize;
            this.terminalConnection.UncompletedSendingCount4Busy = this.advanced.UncompletedSendingCount4Busy;
            this.terminalConnection.ConnectionInterrupted += new CbGeneric(this.terminalConnection_ConnectionInterrupted);
            this.terminalConnection.SetReconnectedHandler(new CbGeneric(this.terminalConnection_Reconnected));
            this.terminalConnection.ConnectionRebuildStart += new CbGeneric(this.terminalConnection_ConnectionRebuildStart);
            // All handlers, limits and events must be set on the connection before it is
            // initialized and used for logon.
            this.terminalConnection.Initialize();

            LogonFullResponse logonResult;
            // If logon throws, the connection is shut down and the parts released before
            // rethrowing. The fields still point at the released parts and the initialized flag
            // stays false.
            try
            {
                logonResult = this.peerProxy.Logon(this.m_systemToken, this.m_logonPassword);
            }
            catch
            {
                this.terminalConnection.Shutdown();
                this.ReleaseParts();
                throw;
            }
            // A rejected logon does not throw; the response is returned, so callers must check
            // LogonResult themselves.
            if (logonResult.LogonResult != LogonResult.Succeed)
            {
                this.terminalConnection.Shutdown();
                this.ReleaseParts();
                return logonResult;
            }

            this.terminalConnection.OnLogonSucceed();
            this.p2pEnabled = logonResult.P2PEnabled;
            this.receiveMessageDispatcher.SetGroupRelationEnabled(logonResult.GroupRelationEnabled);
            // P2P starts only when the server reports it enabled, the advanced option allows it,
            // and no reply is pending.
            if (this.p2pEnabled && this.advanced.P2PEnabled && !this.m_replyPending)
            {
                if (logonResult.UseAsP2PServer && this.p2pServerAddress == null)
                {
                    // The P2P address is derived from the logon server. For example, server port
                    // 4530 gives a P2P address on the same IP at port 4531.
                    this.p2pServerAddress = new AgileIPE(this.terminalConnection.GetServerAddress().IPAddress, this.terminalConnection.GetServerAddress().Port + 1);
                }

                // With no P2P server address, P2P stays off even when all three conditions held;
                // p2pEngine then stays null.
                if (this.p2pServerAddress != null)
                {
                    this.p2pEngine = new ConnectionContext();
                    this.p2pEngine.SetServerAddress(this.p2pServerAddress);
                    this.p2pEngine.SetLogger(this.m_logger);
                    this.p2pEngine.SetConnection(this.terminalConnection);
                    this.p2pEngine.SetSessionController(p2pSessionController);
                    this.p2pEngine.SetMessageTypes(p2pSessionMessageTypeRoom);
                    this.p2pEngine.P2PChannelClosed += new CbGeneric<P2PChannelState>(this.p2pEngine_P2PChannelClosed);
                    this.p2pEngine.Start(userID, this.m_securityLogEnabled);
                    // The logon handler, P2P message processor and file transceiver's source
                    // resolver are given the running P2P engine only after it starts.
                    logonHandler.SetP2PContext(this.p2pEngine);
                    p2pMessageProcessor.Attach(this.p2pEngine);
                    this.fileTransceiver.SetFileSourceResolver(new P2PFileSizeSelector(this.p2pEngine));
                }
            }

            if (this.m_securityLogEnabled)
            {
                this.basicMessenger = new BasicMessenger(this.terminalConnection, this.peerProxy, this.m_logger);
                this.basicMessenger.Start();
            }

            // Heartbeats begin only after logon, and one is sent immediately rather than waiting a
            // full span.
            this.heartBeatEngine.Start();
            this.peerProxy.SendHeartBeatMessage();
            // The user ID is stored before the initialized flag, and auto-reconnect is applied
            // last, once logon has succeeded.
            m_currentUserID = userID;
            this.m_initialized = true;
            this.terminalConnection.AutoReconnect = this.m_autoReconnect;
            return logonResult;
        }

        public void Close()
        {
            // Returns early if no setup has ever run.
            if (this.terminalConnection == null)
            {
                return;
            }

            // Heartbeats stop before the parts are released and the connection disposed. The P2P
            // engine is disposed only if it was started, and the initialized flag is cleared last.
            this.heartBeatEngine.Stop();
            this.ReleaseParts();
            this.terminalConnection.AutoReconnect = false;//否则会自动重连。
            this.terminalConnection.Dispose();
            if (this.p2pEngine != null)
            {
                this.p2pEngine.Dispose();
            }
            this.m_initialized = false;
        }

        public void CloseConnection(bool autoReconnect)
        {
            // Passes the flag straight to the connection; it neither releases parts nor changes
            // the initialized flag.
            this.terminalConnection.CloseConnection(autoReconnect);
        }

        public void SendMessage(string appType, int engineType, byte[] data, string toUserID, IProgressObserver observer = null)
        {
            // The default message limit is 200 less than the maximum message length the connection
            // was configured with.
            this.SendMessage(appType, engineType, data, toUserID, GlobalUtil.MaxLengthOfMessage-200, observer);
        }

        public void SendMessage(string appType, int engineType, byte[] data, string toUserID, int maxLengthOfMessage, IProgressObserver observer = null)
        {
            // Requires a prior setup, since the custom outbound channel is created there.
            this.cookieMaintainer.SendTaggedBlob(appType, engineType, data, toUserID, maxLengthOfMessage, observer);
        }

        public void SendMessage(string appType, int engineType, byte[] data, string toUserID, int maxLengthOfMessage, ResultHandler sentResultHandler, object state)
        {
             // The send runs on the thread pool and this method returns at once. The handler, if
             // any, gets true when the send returns and false when it throws; the exception is not
             // rethrown.
             Action action = () =>

                {
                    try
                    {
                        this.SendMessage(appType, engineType, data, toUserID, maxLengthOfMessage, null);
                        if (sentResultHandler != null)
                        {
                            sentResultHandler(true, state);
                        }
                    }
                    catch (Exception ee)
                    {
                        if (sentResultHandler != null)
                        {
                            sentResultHandler(false, state);
                        }
                    }
                };
            Task.Run(action);
        }

        /// <summary>
        /// 在登陆之前向服务器发起查询，返回查询结果。
        /// </summary>
        public string QueryBeforeLogin(string serverIP, int serverPort, int queryType, string query)
        {
            // Refused once logged on. Otherwise it builds the same part graph as Initialize, runs
            // one query, and tears the connection down.
            if (this.m_initialized)
            {
                throw new Exception(EmbeddedTextLoader.ReadEmbeddedString(1694));
            }

            // This value is passed wherever Initialize passes the caller's user ID.
            string userID = "";
            DefaultChannelMessage channelMessage = new DefaultChannelMessage();
            this.terminalConnection = ConnectionFactory.Create(ConnectionMode.Tcp);

            int responseOffset;
            if (this.advanced.CheckResponseTTL4Query && this.m_replyPending)
            {
                responseOffset = 0;
            }
            else
            {
                responseOffset = 10;
            }
            this.responseTracker = new CountingResponseTracker(responseOffset, this.m_waitResponseTimeoutInSecs);
            this.responseTracker.SetConnection(this.terminalConnection);
            RequestHandler logonHandler = new LogonHandler(this.terminalConnection, channelMessage, null);
            RequestContext requestContext = new RequestContext(this.responseTracker, logonHandler);

            BasicMessageTypeRoom basicMessageTypeRoom = new BasicMessageTypeRoom();
            basicMessageTypeRoom.Initialize();
            CustomizeMessageTypeRoom customizeMessageTypeRoom = new CustomizeMessageTypeRoom();
            customizeMessageTypeRoom.Initialize();
            FileMessageTypeRoom fileMessageTypeRoom = new FileMessageTypeRoom();
            fileMessageTypeRoom.Initialize();
            P2PSessionMessageTypeRoom p2pSessionMessageTypeRoom = new P2PSessionMessageTypeRoom();
            p2pSessionMessageTypeRoom.Initialize();
            ContactsMessageTypeRoom contactsMessageTypeRoom = new ContactsMessageTypeRoom();
            contactsMessageTypeRoom.Initialize();
            DynamicGroupMessageTypeRoom dynamicGroupMessageTypeRoom = new DynamicGroupMessageTypeRoom();
            dynamicGroupMessageTypeRoom.Initialize();

            this.peerProxy = new ChannelClient();
            this.peerProxy.MessageTypes = basicMessageTypeRoom;
            this.peerProxy.Channel = requestContext;
            this.peerProxy.Transport = this.clientContext;
            this.peerProxy.AddDisconnectedHandler(new CbGeneric(this.peerProxy_Disconnected));
            this.peerProxy.SetUserName(userID);
            // As in Initialize, the heartbeat sender is built but never started here.
            this.heartBeatEngine = new HeartBeatSender(this.peerProxy, this.m_replyPending ? 0 : this.m_heartBeatSpanInSecs);

            BasicMessageHandler basicMessageHandler = new BasicMessageHandler();
            basicMessageHandler.SetBasicOutter(this.peerProxy);
            basicMessageHandler.SetMessageTypes(basicMessageTypeRoom);
            basicMessageHandler.SetContext(this.clientContext);
            basicMessageHandler.SetConnection(this.terminalConnection);
            basicMessageHandler.SetRequestContext(requestContext);

            this.cookieMaintainer = new OutboundChannel();
            this.cookieMaintainer.Connection = requestContext;
            this.cookieMaintainer.RequestBuilder = this.clientContext;
            this.cookieMaintainer.MessageTypes = customizeMessageTypeRoom;
            this.cookieMaintainer.SetTarget(userID);

            CustomizeMessageHandler customizeMessageHandler = new CustomizeMessageHandler();
            customizeMessageHandler.SetContext(this.clientContext);
            // Unlike Initialize, no custom handler is attached, though MessageReceived is still
            // forwarded.
            customizeMessageHandler.SetOutter(this.cookieMaintainer);
            customizeMessageHandler.SetMessageTypes(customizeMessageTypeRoom);
            customizeMessageHandler.SetRequestContext(requestContext);
            customizeMessageHandler.MessageReceived += new CbGeneric<string, int, byte[], string>(this.customizeMessageHandler_MessageReceived);

            P2PSessionController p2pSessionController = new P2PSessionController(requestContext, this.clientContext, p2pSessionMessageTypeRoom);
            p2pSessionController.SetRemoteUserId(userID);
            P2PMessageProcessor p2pMessageProcessor = new P2PMessageProcessor();
            p2pMessageProcessor.SetMessageTypes(p2pSessionMessageTypeRoom);
            p2pMessageProcessor.Serializer(this.clientContext);
            p2pMessageProcessor.SessionHandler(p2pSessionController);

            this.fileTransferManager = new FileTransfer5.FileTransferManager();
            this.fileTransferManager.SetLogger(this.m_logger);
            this.fileTransceiver = new FileTransceiver2();
            this.fileTransceiver.SetLogger(this.m_logger);
            this.fileTransferManager.TTL4ResumedFileItem = this.advanced.TempFile4ResumedTTL;
            this.fileTransceiver.SetFileStorage(requestContext);
            this.fileTransceiver.SetContext(this.clientContext);
            this.fileTransceiver.SetBlockSize(1048576);
            this.fileTransceiver.SetPaused(this.advanced.UseWorkThreadPool);
            this.fileTransceiver.Initialize(userID, fileMessageTypeRoom.FilePackageData);

            this.fileEngine = new FileTransferController();
            this.fileEngine.SetZeroSpeedCheckSpan(this.advanced.CheckFileZeroSpeedSpanInSecs);
            this.fileEngine.SetLogger(this.m_logger);
            this.fileEngine.SetMessageTypes(fileMessageTypeRoom);
            this.fileEngine.SetContext(this.clientContext);
            this.fileEngine.SetSender(requestContext);
            this.fileEngine.SetFileTransferManager(this.fileTransferManager);
            this.fileEngine.SetFileTransceiver(this.fileTransceiver);
            this.fileEngine.Initialize(userID);

            MessageProcessor fileMessageProcessor = new MessageProcessor();
            fileMessageProcessor.SetMessageTypes(fileMessageTypeRoom);
            fileMessageProcessor.SetContext(this.clientContext);
            fileMessageProcessor.SetFileTransceiver(this.fileTransceiver);
            fileMessageProcessor.SetFileTransferManager(this.fileTransferManager);
            fileMessageProcessor.SetFileController(this.fileEngine);

            this.contactsManagementEngine = new ContactsService();
            this.contactsManagementEngine.SetRequestContext(requestContext);
            this.contactsManagementEngine.SetContext(this.clientContext);
            this.contactsManagementEngine.SetMessageTypes(contactsMessageTypeRoom);
            this.contactsManagementEngine.SetConnection(this.terminalConnection);
            this.contactsManagementEngine.ContactsOffline += new CbGeneric<string>(this.contactsManagementEngine_ContactsOffline);
            this.contactsManagementEngine.SetCurrentUserID(userID);

            DynamicGroupMessageHandler dynamicGroupMessageHandler = new DynamicGroupMessageHandler();
            dynamicGroupMessageHandler.SetContactsMessageTypes(contactsMessageTypeRoom);
            dynamicGroupMessageHandler.SetContactsService(this.contactsManagementEngine);
            dynamicGroupMessageHandler.SetContext(this.clientContext);

            this.dynamicGroupManagementEngine = new DynamicGroupClient();
            this.dynamicGroupManagementEngine.SetMessageSender(requestContext);
            this.dynamicGroupManagementEngine.SetRpcInvoker(this.clientContext);
            this.dynamicGroupManagementEngine.SetMessageTypes(dynamicGroupMessageTypeRoom);
            this.dynamicGroupManagementEngine.SetConnection(this.terminalConnection);
            this.dynamicGroupManagementEngine.Start(userID);

            RoomMessageHandler roomMessageHandler = new RoomMessageHandler();
            roomMessageHandler.SetMessageTypes(dynamicGroupMessageTypeRoom);
            roomMessageHandler.SetContext(this.clientContext);
            roomMessageHandler.SetDynamicGroupClient(this.dynamicGroupManagementEngine);

            HandlerBase[] handlers = new HandlerBase[]{
            basicMessageHandler, customizeMessageHandler,
            p2pMessageProcessor, fileMessageProcessor,
            dynamicGroupMessageHandler, roomMessageHandler };
            this.receiveMessageDispatcher = new IKeyRangeSink(handlers, this.responseTracker);
            // The async queue rule matches Initialize.
            this.receiveMessageDispatcher.SetAsyncQueueEnabled(this.advanced.AsynMessageQueueEnabled && !this.m_replyPending);
            this.receiveMessageDispatcher.SetRequestContext(requestContext);
            this.receiveMessageDispatcher.SetLogger(this.m_logger);
            this.receiveMessageDispatcher.Start();

            RoomManager serviceTypeRouter = new RoomManager(new IMessageTypeRoom[]{
            basicMessageTypeRoom, customizeMessageTypeRoom,
            fileMessageTypeRoom, p2pSessionMessageTypeRoom,
            contactsMessageTypeRoom, dynamicGroupMessageTypeRoom }, this.receiveMessageDispatcher);
            serviceTypeRouter.RegisterKeys();

            ProgressNotifier progressNotifier = new ProgressNotifier(new ProgressAdapter(new ProcessorResolver(this.receiveMessageDispatcher)), channelMessage, false);
            progressNotifier.SetLogger(this.m_logger);

            this.terminalConnection.SetLogger(this.m_logger);
            this.terminalConnection.Sock5ProxyInfo = this.m_sock5ProxyInfo;
            this.terminalConnection.SetServerAddress(new AgileIPE(serverIP, serverPort));
            this.terminalConnection.SetContext(this.clientContext);
            this.terminalConnection.SetReceiver(progressNotifier);
            this.terminalConnection.SetMaxMessageLength(GlobalUtil.MaxLengthOfMessage);
            // The connection stays without auto-reconnect for the whole query because the
            // configured value is never applied here.
            this.terminalConnection.AutoReconnect = false;
            this.terminalConnection.SetWriteTimeout(this.advanced.WriteTimeoutInSecs<=0?-1:this.advanced.WriteTimeoutInSecs*1000);
            this.terminalConnection.SocketSendBuffSize = this.advanced.SocketSendBuffSize;
            this.terminalConnection.UncompletedSendingCount4Busy = this.advanced.UncompletedSendingCount4Busy;
            this.terminalConnection.ConnectionInterrupted += new CbGeneric(this.terminalConnection_ConnectionInterrupted);
            this.terminalConnection.SetReconnectedHandler(new CbGeneric(this.terminalConnection_Reconnected));
            this.terminalConnection.ConnectionRebuildStart += new CbGeneric(this.terminalConnection_ConnectionRebuildStart);
            this.terminalConnection.Initialize();

            // The connection is shut down and the started parts are released right after the
            // single query, even when it throws. The parts stay in the fields until Initialize
            // replaces them.
            string result;
            try
            {
                result = this.peerProxy.QueryBeforeLogon(queryType, query);
            }
            finally
            {
                this.terminalConnection.Shutdown();
                this.ReleaseParts();
            }
            return result;
        }

        #endregion Methods

        #region Auxiliary Methods

        /// <summary>
        /// Disposes the tracker, dispatcher, file controller and file transfer manager. It leaves
        /// the connection, the P2P engine and every field reference untouched, so callers shut down
        /// or dispose the connection themselves.
        /// </summary>
        private void ReleaseParts()
        {
            this.responseTracker.Dispose();
            this.receiveMessageDispatcher.Dispose();
            this.fileEngine.Dispose();
            this.fileTransferManager.Dispose();
        }

        private void customizeMessageHandler_MessageReceived(string sourceUserID, int informationType, byte[] info, string tag)
        {
            // Does nothing when nobody subscribes.
            if (this.MessageReceived != null)
            {
                this.MessageReceived(sourceUserID, informationType, info, tag);
            }
        }

        private void peerProxy_Disconnected()
        {
            // Close is queued on the thread pool, so this callback returns before the engine is
            // torn down.
            Task.Run(new Action(this.Close));
        }

        void terminalConnection_ConnectionRebuildStart()
        {
            // Raises ConnectionRebuildStart through the trigger under the given name.
            this.trigger.Action("ConnectionRebuildStart", this.ConnectionRebuildStart);
        }

        private void p2pEngine_P2PChannelClosed(P2PChannelState state)
        {
            // Only closures of reliable P2P channels are passed on, to both the file transfer
            // manager and the transceiver.
            if (state.Reliable)
            {
                this.fileTransferManager.OnP2PChannelClosed(state.DestUserID);
                this.fileTransceiver.OnP2PChannelClosed(state.DestUserID);
            }
        }

        private void terminalConnection_Reconnected()
        {
            try
            {
                // Logs on again with the stored token and password once the connection is rebuilt.
                LogonResponse logonResponse = this.peerProxy.Logon(this.m_systemToken, this.m_logonPassword);
                if (logonResponse.LogonResult == LogonResult.Succeed)
                {
                    // On success the connection is told of the logon, heartbeats restart with one
                    // sent at once, and pending file projects are resent.
                    this.terminalConnection.OnLogonSucceed();
                    this.heartBeatEngine.Start();
                    this.peerProxy.SendHeartBeatMessage();
                    this.fileEngine.ResendPendingProjects();
                }
                else
                {
                    // A rejected relogon turns off auto-reconnect on the connection;
                    // RelogonCompleted is still raised with the rejection.
                    this.terminalConnection.AutoReconnect = false;
                }
                this.trigger.Action<LogonResponse>(EmbeddedTextLoader.ReadEmbeddedString(1612), this.RelogonCompleted, logonResponse);
            }
            catch (Exception ee)
            {
                // If relogon throws, a Failed response carrying the exception message is built and
                // raised through the same event, so subscribers always receive a response.
                LogonFullResponse failedResponse = new LogonFullResponse(LogonResult.Failed, ee.Message, false, false, false);
                this.trigger.Action<LogonResponse>(EmbeddedTextLoader.ReadEmbeddedString(1612), this.RelogonCompleted, failedResponse);
            }
        }

        private void terminalConnection_ConnectionInterrupted()
        {
            // The file parts are told the client is offline, heartbeats stop, and
            // ConnectionInterrupted is raised in that order. Any exception is swallowed, and it
            // skips the remaining steps, including the event.
            try
            {
                this.fileTransferManager.OnSelfOffline();
                this.fileTransceiver.DisruptSelfOfflineTransfers();
                this.heartBeatEngine.Stop();
                this.trigger.Action("OnConnectionInterrupt", this.ConnectionInterrupted);
            }
            catch
            {
            }
        }

        private void contactsManagementEngine_ContactsOffline(string userID)
        {
            // The file transfer manager, the transceiver and, if started, the P2P engine each
            // learn that this user went offline.
            this.fileTransferManager.OnDestOffline(userID);
            this.fileTransceiver.HandleAccepterOffline(userID);
            if (this.p2pEngine != null)
            {
                this.p2pEngine.OnDestOffline(userID);
            }
        }

        #endregion Auxiliary Methods
    }
}
