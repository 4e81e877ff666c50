/*
 * Hosts a messaging server: it builds the transport, the message-type rooms, the login and user
 * managers, and the basic, customize, file, P2P-session, contacts and dynamic-group controllers.
 * Incoming messages pass through a RoomConnector to those controllers, which all reply through one
 * shared ActionForwarder. Initialize runs Compose, ConfigureServer, the transport's own Initialize
 * and CompleteInitialize in that order, and only then marks the engine started. A standalone
 * engine uses a local platform user manager. The cluster constructor adds a handler that registers
 * with a platform server, relays that link's connection events and becomes the forwarder's forward
 * target. Several settings can change only before Initialize; their setters then throw until Close
 * clears the started flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using ESPlatform.Rapid;
using ESPlatform.Server;
using ESPlus.Advanced;
using ESPlus.Core;
using ESPlus.Rapid;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Server;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Server;
using ESPlus.Application.P2PSession;
using ESPlus.Application.Contacts;
using ESPlus.Application.Contacts.Server;
using ESPlus.Application.DynamicGroup;
using ESPlus.Application.DynamicGroup.Server;
using App.BasicServer;
using ChannelActions;
using ConnectionEvents;
using LoginSessions;
using Messages;
using P2PSessionHandlers;
using ResourceCipher;
using SessionBridge;
using Sinks;
using Transport;
using UserRouting;

namespace ESPlus.Rapid
{
    /// <summary>
    /// Implementing ChannelManagerBase lets ConfigureServer register this object with the
    /// transport, so AllowConnection is consulted for new connections. Implementing IUserQuery lets
    /// CompleteInitialize hand this object to the cluster handler as its user query service.
    /// </summary>
    public class RapidServerEngine : IPlatformRapidServerEngine, IRapidServerEngine, IRapidEngine, ChannelManagerBase, IUserQuery
    {
        /// <summary>
        /// Only the cluster constructor creates this, so a null value marks a standalone engine.
        /// IsInCluster, PlatformConnected, Compose and CompleteInitialize all branch on it, and the
        /// cluster-only methods at the end of the class call it directly.
        /// </summary>
        private ServerCustomize.CustomizeHandler serverManager;
        private INotifier tokenManager;
        private ITlsHandler serverEngine;
        private LoginSessionManager loginManager;
        private IP2PServer p2pServer;
        private SecurityLogMonitor securityLogMonitor;
        private string serverID;
        private FileTransferManagement.FileTransferManager fileTransferManager;
        private FileTransferService.FileTransferManager transferService;
        private ServerProxies.ForwardingHandler diagnosticsHandler;
        /// <summary>
        /// Set as the last step of CompleteInitialize and cleared by Close. While it is true the
        /// guarded setters throw, and the SendMessage overloads actually send.
        /// </summary>
        private bool hasInitialized = false;
        private string platformServerIP;
        private int platformServerPort;
        private AdvancedConfiguration configuration;

        /// <summary>
        /// A server that runs on its own.
        /// </summary>
        public RapidServerEngine()
        {
            // These parts are created here rather than in Compose, so ServerTokenEnabled,
            // PlatformUserManager, ContactsController and DynamicGroupController work before
            // Initialize. Compose later wires these same instances instead of replacing them.
            this.tokenManager = new ServerTokenManager();
            this.platformUserManager = new UserManagerRouter();
            this.contactsController = new ContactsServiceController();
            this.dynamicGroupController = new DynamicGroupControllers.DynamicGroupController();
            this.diagnosticsHandler = new ServerProxies.ForwardingHandler();
            this.configuration = new AdvancedConfiguration();
        }

        /// <summary>
        /// A server of a cluster: it registers with the platform server at the address given.
        /// </summary>
        public RapidServerEngine(string serverID, string platformServerIP, int platformServerPort)
            : this()
        {
            // The ID given here goes to the forwarder as its owner ID in Compose, to the transport
            // in ConfigureServer, and to the server configuration sent to the platform.
            this.serverID = serverID;
            this.platformServerIP = platformServerIP;
            this.platformServerPort = platformServerPort;
            // The parameterless constructor runs first, so every shared part already exists before
            // the cluster handler is added.
            this.serverManager = new ServerCustomize.CustomizeHandler();
        }

        #region 公共事件
        private CbGeneric<String, ClientType, int, byte[], String> messageReceived = null;
        /// <summary>
        /// 顶层消息通知
        /// </summary>
        public event CbGeneric<String, ClientType, int, byte[], String> MessageReceived
        {
            // Lock-free subscribe. The loop combines the new handler with the delegate it last
            // read, then installs the result with CompareExchange only if the field still holds
            // that delegate. If another thread changed the field in between, the returned value
            // becomes the new base and the loop retries, so no concurrent subscription is lost.
            add
            {
                CbGeneric<String, ClientType, int, byte[], String> handler = this.messageReceived;
                CbGeneric<String, ClientType, int, byte[], String> assumed;
                do
                {
                    assumed = handler;
                    CbGeneric<String, ClientType, int, byte[], String> result = (CbGeneric<String, ClientType, int, byte[], String>)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.messageReceived, result, assumed);
                } while (handler != assumed);
            }
            // Unsubscribe uses the same compare-and-retry loop with Delegate.Remove instead of
            // Delegate.Combine.
            remove
            {
                CbGeneric<String, ClientType, int, byte[], String> handler = this.messageReceived;
                CbGeneric<String, ClientType, int, byte[], String> assumed;
                do
                {
                    assumed = handler;
                    CbGeneric<String, ClientType, int, byte[], String> result = (CbGeneric<String, ClientType, int, byte[], String>)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.messageReceived, result, assumed);
                } while (handler != assumed);
            }
        }

        private CbGeneric connectionInterrupted = null;
        /// <summary>
        /// 服务器跟下层平台的连接中断。
        /// </summary>
        public event CbGeneric PlatformConnectionInterrupted
        {
            // Same compare-and-retry pattern as MessageReceived, applied to the
            // platform-interruption handlers.
            add
            {
                CbGeneric handler = this.connectionInterrupted;
                CbGeneric assumed;
                do
                {
                    assumed = handler;
                    CbGeneric result = (CbGeneric)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.connectionInterrupted, result, assumed);
                } while (handler != assumed);
            }
            remove
            {
                CbGeneric handler = this.connectionInterrupted;
                CbGeneric assumed;
                do
                {
                    assumed = handler;
                    CbGeneric result = (CbGeneric)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.connectionInterrupted, result, assumed);
                } while (handler != assumed);
            }
        }

        private CbGeneric connectionRebuild = null;
        /// <summary>
        /// 服务器跟下层平台的连接恢复。
        /// </summary>
        public event CbGeneric PlatformConnectionRebuild
        {
            // Same compare-and-retry pattern, applied to the platform-rebuild handlers.
            add
            {
                CbGeneric handler = this.connectionRebuild;
                CbGeneric assumed;
                do
                {
                    assumed = handler;
                    CbGeneric result = (CbGeneric)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.connectionRebuild, result, assumed);
                } while (handler != assumed);
            }
            remove
            {
                CbGeneric handler = this.connectionRebuild;
                CbGeneric assumed;
                do
                {
                    assumed = handler;
                    CbGeneric result = (CbGeneric)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.connectionRebuild, result, assumed);
                } while (handler != assumed);
            }
        }
        #endregion 公共事件

        /// <summary>
        /// CompleteInitialize wires this to the cluster handler's RelogonCompleted. A relogon with
        /// any result other than Succeed is ignored, so PlatformConnectionRebuild fires only once
        /// the server is logged on to the platform again.
        /// </summary>
        private void OnRelogonCompleted(LogonResponse response)
        {
            if (response.LogonResult != LogonResult.Succeed)
            {
                return;
            }

            if (this.connectionRebuild != null)
            {
                this.connectionRebuild();
            }
        }

        /// <summary>
        /// CompleteInitialize wires this to the cluster handler's ConnectionInterrupted. It does
        /// nothing when no one has subscribed.
        /// </summary>
        private void OnPlatformConnectionInterrupted()
        {
            if (this.connectionInterrupted != null)
            {
                this.connectionInterrupted();
            }
        }

        #region 属性和索引

        public bool PlatformConnected
        {
            get
            {
                // A standalone engine has no platform link, so this returns false instead of
                // dereferencing a null handler.
                return this.serverManager != null && this.serverManager.PassiveEngine.Connected;
            }
        }
        public IAdvancedController Advanced
        {
            get { return this.configuration; }
        }
        private string logFilePath;
        public string LogFilePath
        {
            get { return this.logFilePath; }
            set { this.logFilePath = value; }
        }
        /// <summary>
        /// This property has only a setter. A logger set before Initialize takes precedence over
        /// LogFilePath when Compose picks the logger.
        /// </summary>
        private IAgileLogger logger;
        public IAgileLogger Logger
        {
            set { this.logger = value; }
        }

        /// <summary>
        /// CompleteInitialize reads this flag and creates a SecurityLogMonitor over the user
        /// manager only when it is true.
        /// </summary>
        private bool securityLogEnabled;
        public bool SecurityLogEnabled
        {
            get { return this.securityLogEnabled; }
            set { this.securityLogEnabled = value; }
        }

        private UserSessions.UserManager userManager;
        public SelneVex.Server.UserManagement.IUserManager UserManager
        {
            get { return this.userManager; }
        }
        private UserManagerRouter platformUserManager;
        public IPlatformUserManager PlatformUserManager
        {
            get { return this.platformUserManager; }
        }

        private IBasicController pBasicController;
        public IBasicController BasicController
        {
            get { return this.pBasicController; }
        }

        private ICustomizeController customizeController;
        public ICustomizeController CustomizeController
        {
            get { return this.customizeController; }
        }

        private FileServiceController fileController;
        public IFileController FileController
        {
            get { return this.fileController; }
        }

        private RoomManager messageProcessor;
        public IServiceTypeNameMatcher ServiceTypeNameMatcher
        {
            get { return this.messageProcessor; }
        }

        /// <summary>
        /// Compose fills these from the basic room, and AllowConnection compares the first message
        /// of each new connection against them.
        /// </summary>
        private int queryBeforeLoginMessageType = 0;
        private int heartBeatMessageType = 0;
        private int logonMessageType = 0;

        /// <summary>
        /// Compose passes this value to the login session manager as its survive span. Changing it
        /// after start throws, but assigning the current value again does not.
        /// </summary>
        private int heartbeatTimeoutInSecs;
        public int HeartbeatTimeoutInSecs
        {
            get { return this.heartbeatTimeoutInSecs; }
            set
            {
                if (value != this.heartbeatTimeoutInSecs && this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘HeartbeatTimeoutInSecs’属性！");
                }

                this.heartbeatTimeoutInSecs = value;
            }
        }

        /// <summary>
        /// Compose reads this once and hands it to the basic controller. After start, only
        /// assigning the current value is allowed.
        /// </summary>
        private bool autoRespondHeartBeat;
        public bool AutoRespondHeartBeat
        {
            get { return this.autoRespondHeartBeat; }
            set
            {
                if (this.autoRespondHeartBeat == value)
                    return;

                if (this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘AutoRespondHeartBeat’属性！");
                }

                this.autoRespondHeartBeat = value;
            }
        }

        /// <summary>
        /// Becomes the customize controller's MessageTimeout in Compose, so it must be set before
        /// Initialize.
        /// </summary>
        private int waitResponseTimeoutInSecs;
        public int WaitResponseTimeoutInSecs
        {
            get { return this.waitResponseTimeoutInSecs; }
            set
            {
                if (this.waitResponseTimeoutInSecs == value)
                    return;

                if (this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘WaitResponseTimeoutInSecs’属性！");
                }

                this.waitResponseTimeoutInSecs = value;
            }
        }

        /// <summary>
        /// 消息发送超时时间
        /// </summary>
        public int WriteTimeoutInSecs
        {
            // Stored in the advanced configuration. ConfigureServer converts it to milliseconds:
            // for example, 5 becomes 5000, and any value of 0 or less becomes -1.
            get { return this.configuration.WriteTimeoutInSecs; }
            set { this.configuration.WriteTimeoutInSecs = value; }
        }

        /// <summary>
        /// Compose hands this manager to the contacts controller, or gives the diagnostics handler
        /// in its place when diagnostics are on. CompleteInitialize then passes it to the
        /// diagnostics handler.
        /// </summary>
        private IContactsManager contactsManager;
        public IContactsManager ContactsManager
        {
            get { return this.contactsManager; }
            set
            {
                if (value == this.contactsManager)
                    return;

                if (this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘ContactsManager’属性！");
                }

                this.contactsManager = value;
            }
        }

        private ContactsServiceController contactsController;
        public IContactsController ContactsController
        {
            get
            {
                // Returns null until a contacts manager has been set; the loop body returns on its
                // first pass. Otherwise it returns the controller built in the constructor.
                while (this.contactsManager == null)
                {
                    return null;
                }
                return this.contactsController;
            }
        }

        private DynamicGroupControllers.DynamicGroupController dynamicGroupController;
        public ESPlus.Application.DynamicGroup.Server.IDynamicGroupController DynamicGroupController
        {
            get { return this.dynamicGroupController; }
        }

        /// <summary>
        /// A null binding is passed to the transport as is. CompleteInitialize advertises the
        /// transport's binding or, when that is null, the host's first IP.
        /// </summary>
        private string ipAddressBinding = null;
        public string IPAddressBinding
        {
            get { return this.ipAddressBinding; }
            set
            {
                if (value == this.ipAddressBinding)
                    return;

                if (this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘IPAddressBinding’属性！");
                }

                this.ipAddressBinding = value;
            }
        }

        /// <summary>
        /// When true at Initialize, CompleteInitialize opens a P2P server on the next port after
        /// the main one. Compose also passes this flag to the basic controller as IsSecureLogon.
        /// </summary>
        private bool enablePlayAsP2PServer;
        public bool UseAsP2PServer
        {
            get { return this.enablePlayAsP2PServer; }
            set
            {
                if (value == this.enablePlayAsP2PServer)
                    return;

                if (this.hasInitialized)
                {
                    throw new Exception("服务器已经启动，不能再设置‘EnablePlayAsP2PServer’属性！");
                }

                this.enablePlayAsP2PServer = value;
            }
        }

        /// <summary>
        /// This setter has no started check. Compose reads the value, together with WssOptions,
        /// only when it creates the transport.
        /// </summary>
        private bool enableWebSocket = false;
        public bool WebSocketEnabled
        {
            get { return this.enableWebSocket; }
            set { this.enableWebSocket = value; }
        }

        /// <summary>
        /// When this is null, Compose uses a default WssOptions for the certificate, the SSL
        /// protocols and the wss-only flag.
        /// </summary>
        private WssOptions wssOptions;
        public WssOptions WssOptions
        {
            get { return this.wssOptions; }
            set { this.wssOptions = value; }
        }

        /// <summary>
        /// Delegates to the token manager created in the constructor, so this works before
        /// Initialize.
        /// </summary>
        public bool ServerTokenEnabled
        {
            get { return this.tokenManager.IsEnabled(); }
            set { this.tokenManager.SetEnabled(value); }
        }

        public bool IsInCluster
        {
            get { return this.serverManager != null; }
        }

        /// <summary>
        /// These properties read from the transport that Compose creates. Before Initialize,
        /// serverEngine is null, so reading them throws a NullReferenceException.
        /// </summary>
        public int ConnectionCount
        {
            get { return this.serverEngine.ConnectionCount; }
        }
        public int MaxConnectionCount
        {
            get { return this.serverEngine.MaxConnectionCount; }
        }

        public int Port
        {
            get { return this.serverEngine.Port; }
        }

        /// <summary>
        /// Returns the transport's ServerID, which ConfigureServer sets from the serverID field.
        /// </summary>
        public string ServerID
        {
            get { return this.serverEngine.ServerID; }
        }

        #endregion 属性和索引

        /// <summary>
        /// Used only in cluster mode, where CompleteInitialize passes it to the cluster handler, so
        /// it must be set before Initialize.
        /// </summary>
        private IPlatformCallbackHandler platformCallbackHandler;
        public IPlatformCallbackHandler PlatformCallbackHandler
        {
            set { this.platformCallbackHandler = value; }
        }

        /// <summary>
        /// 初始化服务器。业务功能使用空白服务。
        /// </summary>
        /// <param name="port"></param>
        public void Initialize(int port, ICustomizeHandler customizeHandler)
        {
            // Passing null for the basic handler makes Compose substitute an EmptyBasicHandler.
            this.Initialize(port, customizeHandler, null);
        }

        /// <summary>
        /// 初始化服务器。
        /// </summary>
        /// <param name="port"></param>
        public void Initialize(int port, ICustomizeHandler customizeBusiness, IBasicHandler customerBasicController)
        {
            // The steps must run in this order. Compose creates the transport and the connector;
            // ConfigureServer applies settings to that transport; the transport is then
            // initialized. Only after that does CompleteInitialize add the P2P server and cluster
            // link and mark the engine started.
            var parts = this.Compose(port, customizeBusiness, customerBasicController);
            // The string-table entry is parsed as a date and compared with the local time. Once
            // the current time is later, ConfigureServer swaps the room connector for a different
            // session handler.
            bool expired = DateTime.Now > DateTime.Parse(StringTable.GetString(2240));
            this.ConfigureServer(port, parts.LocalIdentity, parts.Connector, expired);
            this.serverEngine.Initialize();
            this.CompleteInitialize(port, parts.Forwarder, parts.CustomizeHandler, parts.BasicHandler);
        }

        /// <summary>
        /// Builds the transport, the rooms, the user management and the controllers, and the
        /// connector that routes messages to them.
        /// </summary>
        internal (LocalIdentity LocalIdentity, ActionForwarder Forwarder, RoomConnector Connector, ICustomizeHandler CustomizeHandler, IBasicHandler BasicHandler) Compose(int port, ICustomizeHandler customizeBusiness, IBasicHandler customerBasicController)
        {
            //日志
            if (this.logger == null)
            {
                // An explicitly set logger wins. Otherwise, a null LogFilePath yields an
                // EmptyAgileLogger, and a set path yields a FileAgileLogger whose
                // MaxLength4ChangeFile is 1,048,576 (1024 × 1024).
                bool b1 = this.logFilePath == null;
                if (b1)
                {
                    this.logger = new EmptyAgileLogger();
                }
                else
                {
                    FileAgileLogger fileLogger = new FileAgileLogger(this.logFilePath);
                    fileLogger.MaxLength4ChangeFile = 1024 * 1024;
                    this.logger = fileLogger;
                }
            }

            // Only one identity and one channel handler exist. The identity is shared by the
            // controllers, the file services and, through ConfigureServer, the transport; the
            // channel handler is shared by the forwarder and the connector.
            LocalIdentity localIdentity = new LocalIdentity();
            ChannelHandler channelHandler = new ChannelHandler();

            //核心服务引擎
            WssOptions options = this.wssOptions ?? new WssOptions();
            // A new transport is created on every Compose call, using the WebSocket flag and the
            // WSS options as they stand at that moment.
            this.serverEngine = TransportFactory.CreateTlsHandler(default(ChannelInfo), this.enableWebSocket, options.X509Certificate2, options.SslProtocols, options.OnlyWssClient);

            //平台消息类型
            BasicMessageTypeRoom pBasicRoom = new BasicMessageTypeRoom();
            pBasicRoom.Initialize();
            // These three message-type numbers are cached so AllowConnection can check a new
            // connection's first message directly.
            this.logonMessageType = pBasicRoom.Logon;
            this.heartBeatMessageType = pBasicRoom.HeartBeat;
            this.queryBeforeLoginMessageType = pBasicRoom.QueryBeforeLogin;
            //业务消息类型
            CustomizeMessageTypeRoom businessRoom = new CustomizeMessageTypeRoom();
            businessRoom.Initialize();
            //文件传输消息类型
            FileMessageTypeRoom fileRoom = new FileMessageTypeRoom();
            fileRoom.Initialize();
            //P2PSession
            P2PSessionMessageTypeRoom p2pSessionRoom = new P2PSessionMessageTypeRoom();
            p2pSessionRoom.Initialize();
            //联系人服务器消息类型
            ESPlus.Application.Contacts.ContactsMessageTypeRoom contactsRoom = new ESPlus.Application.Contacts.ContactsMessageTypeRoom();
            contactsRoom.Initialize();
            //动态群消息类型
            DynamicGroupMessageTypeRoom dynamicGroupRoom = new DynamicGroupMessageTypeRoom();
            dynamicGroupRoom.Initialize();

            // Every room built above goes into one RoomManager, which the ServiceTypeNameMatcher
            // property also exposes.
            IMessageTypeRoom[] rooms = { pBasicRoom, businessRoom, fileRoom, contactsRoom, dynamicGroupRoom, p2pSessionRoom };

            //消息处理器
            this.messageProcessor = new RoomManager(rooms, null);
            this.messageProcessor.RegisterKeys();

            //登录会话
            this.loginManager = new LoginSessionManager();
            // The login manager gets its survive span from HeartbeatTimeoutInSecs. It receives the
            // transport here, before ConfigureServer has configured it.
            this.loginManager.SetSurviveSpanInSecs(this.heartbeatTimeoutInSecs);
            this.loginManager.SetLogger(this.logger);
            this.loginManager.SetServer(this.serverEngine);
            this.loginManager.Initialize();
            this.userManager = new UserSessions.UserManager(this.loginManager);
            // In cluster mode the platform-wide user view comes from the cluster handler.
            // Standalone, it comes from a local manager over this server's own users. The router
            // wraps that view together with the local user manager.
            this.platformUserManager.Initialize(this.serverManager != null ? (IPlatformUserManager)this.serverManager.ServerManager : this.CreateLocalPlatformUserManager(), this.userManager);

            // This forwarder is the outbound channel handed to every controller. In cluster mode,
            // CompleteInitialize later gives it the cluster handler as its forward target.
            ActionForwarder actionForwarder = new ActionForwarder();
            actionForwarder.SetOwnerID(this.serverID);
            actionForwarder.SetUserManager(this.userManager);
            actionForwarder.SetChannelHandler(channelHandler);
            actionForwarder.SetEngine(this.serverEngine);
            actionForwarder.SetNotifier(this.tokenManager);
            actionForwarder.SetLogger(this.logger);

            // A null handler is replaced by an empty one. The replacement is what Compose returns,
            // so CompleteInitialize hands a non-null handler to the diagnostics handler.
            if (customerBasicController == null)
            {
                customerBasicController = new EmptyBasicHandler();
            }

            //创建验证服务
            BasicServerController basicController = new BasicServerController();
            // User endpoints reported by the basic controller reach the transport through
            // OnUserEndPointNotified.
            basicController.UserIpeNotified += new CbGeneric<string, IPEndPoint>(this.OnUserEndPointNotified);
            basicController.MessageTypeRoom = pBasicRoom;
            basicController.ContractRouter = localIdentity;
            basicController.UserManager = this.userManager;
            basicController.IsRepeatLoginAllowed = this.autoRespondHeartBeat;
            basicController.ClientChannel = actionForwarder;
            // With diagnostics on, the diagnostics handler takes the caller's place here.
            // CompleteInitialize later hands the caller's own handlers to it through SetHandlers.
            basicController.BasicHandler = this.configuration.DiagnosticsEnabled ? this.diagnosticsHandler : customerBasicController;
            basicController.PlatformUserManager = this.platformUserManager;
            basicController.IsSecureLogon = this.enablePlayAsP2PServer;
            basicController.DevicePairs = this.configuration.IncompatibleDevicePairList;
            basicController.SubscribeUserEvents();
            this.pBasicController = basicController;

            if (customizeBusiness == null)
            {
                customizeBusiness = new EmptyCustomizeHandler();
            }

            //创建业务控制服务
            CustomizeInfoServer.CustomizeController customizeServer = new CustomizeInfoServer.CustomizeController();
            customizeServer.MessageFactory = localIdentity;
            customizeServer.Logger = this.logger;
            customizeServer.CustomizeHandler = this.configuration.DiagnosticsEnabled ? this.diagnosticsHandler : customizeBusiness;
            customizeServer.MessageType = businessRoom;
            customizeServer.MessageSender = actionForwarder;
            customizeServer.UserManager = this.userManager;
            customizeServer.MessageTimeout = this.waitResponseTimeoutInSecs;
            customizeServer.PlatformUserManager = this.platformUserManager;
            // Customize messages from clients surface as this engine's MessageReceived event
            // through OnCustomizeMessageReceived.
            customizeServer.MessageReceived += new CbGeneric<String, ClientType, int, byte[], String>(this.OnCustomizeMessageReceived);
            customizeServer.Initialize(this.configuration.CustomizeInfoHandleMode, this.configuration.QueueWorkerThreadCount);
            // Bind ties the advanced configuration to the transport, to the diagnostics info
            // tracker (or null when diagnostics are off) and to the customize controller's message
            // queue.
            this.configuration.Bind(this.serverEngine, this.configuration.DiagnosticsEnabled ? this.diagnosticsHandler.GetInfoTracker() : null, customizeServer.MessageQueue);
            this.customizeController = customizeServer;

            //创建P2PSession服务器
            P2PMessageProcessor p2pMessageProcessor = new P2PMessageProcessor();
            p2pMessageProcessor.SetMessageTypes(p2pSessionRoom);
            p2pMessageProcessor.SetP2PSession(localIdentity);
            p2pMessageProcessor.SetMessageChannel(actionForwarder);
            p2pMessageProcessor.SetUserManager(this.userManager);
            p2pMessageProcessor.SetPlatformUserManager(this.platformUserManager);
            p2pMessageProcessor.SetLogger(this.logger);

            //创建文件管理服务
            this.fileTransferManager = new FileTransferManagement.FileTransferManager();
            this.fileTransferManager.SetLogger(this.logger);
            this.transferService = new FileTransferService.FileTransferManager();
            this.transferService.Logger = this.logger;
            // The file-transfer parameters are fixed here: TTL4ResumedFileItem is 300, SendingSpan
            // is 1,048,576, and the sending-parameter provider is built with 2048.
            this.fileTransferManager.TTL4ResumedFileItem = 300;
            this.transferService.Transport = actionForwarder;
            this.transferService.ClientContext = localIdentity;
            this.transferService.SendingSpan = 1024 * 1024;
            this.transferService.SendingParasProvider = new FixedSize.FixedSendingParasProvider(2048);
            // The same string-table entry initializes the transfer service here and names the file
            // controller's transfer below, so the two always match.
            this.transferService.Initialize(StringTable.GetString(2232), fileRoom.FilePackageData);
            // The file service controller is built with the listening port, but it is not itself
            // in the routing list.
            this.fileController = new FileServiceController(port);
            this.fileController.SetLogger(this.logger);
            this.fileController.SetTransferService(this.transferService);
            this.fileController.SetMessageTypeRoom(fileRoom);
            this.fileController.SetTransferManager(this.fileTransferManager);
            this.fileController.SetIdentity(localIdentity);
            this.fileController.SetForwarder(actionForwarder);
            this.fileController.SetTransferName(StringTable.GetString(2232));

            // FileMessageController is the file part that goes into the routing list. It reaches
            // the file service controller through SetFileController.
            FileMessageController fileMessageController = new FileMessageController();
            fileMessageController.SetMessageTypeRoom(fileRoom);
            fileMessageController.SetForwarder(actionForwarder);
            fileMessageController.SetIdentity(localIdentity);
            fileMessageController.SetTransferService(this.transferService);
            fileMessageController.SetTransferManager(this.fileTransferManager);
            fileMessageController.SetFileController(this.fileController);

            // When a device disconnects, its file transfers are interrupted through
            // userManager_ClientDeviceDisconnected.
            this.userManager.ClientDeviceDisconnected += new CbGeneric<LoginDeviceData, DisconnectedType>(this.userManager_ClientDeviceDisconnected);

            //创建联系人服务器
            this.contactsController.SetMessageTypeRoom(contactsRoom);
            this.contactsController.SetIdentity(localIdentity);
            this.contactsController.SetForwarder(actionForwarder);
            this.contactsController.SetUserManager(this.userManager);
            this.contactsController.SetContactsManager(this.configuration.DiagnosticsEnabled ? this.diagnosticsHandler : this.contactsManager);
            this.contactsController.SetPlatformUserManager(this.platformUserManager);
            this.contactsController.Initialize();

            //创建动态群服务器
            this.dynamicGroupController.SetMessageTypeRoom(dynamicGroupRoom);
            this.dynamicGroupController.SetContractFactory(localIdentity);
            this.dynamicGroupController.SetChannel(actionForwarder);
            this.dynamicGroupController.SetUserManager(this.userManager);
            this.dynamicGroupController.SetPlatformUserManager(this.platformUserManager);
            // In cluster mode the cluster handler's user session events act as the member filter.
            // A standalone engine passes null.
            this.dynamicGroupController.SetMemberFilter(this.serverManager != null ? (IUserSessionEvents)this.serverManager.ServerManager : null);
            this.dynamicGroupController.SubscribeUserEvents();

            //消息路由
            ControllerBase[] controllers = { basicController, customizeServer, fileMessageController, this.contactsController, this.dynamicGroupController, p2pMessageProcessor };
            // The controllers reach the connector through the two adapters, in the order listed.
            // The connector shares channelHandler with the forwarder. The returned tuple carries
            // the identity, forwarder, connector and possibly substituted handlers on to the later
            // steps.
            RoomConnector roomConnector = new RoomConnector(new SendTargetAdapter(new MessageSourceAdapter(controllers)), channelHandler, true);
            roomConnector.SetLogger(this.logger);
            return (localIdentity, actionForwarder, roomConnector, customizeBusiness, customerBasicController);
        }

        /// <summary>
        /// Sets the transport up; an expired engine drops every message.
        /// </summary>
        internal void ConfigureServer(int port, LocalIdentity localIdentity, RoomConnector roomConnector, bool expired)
        {
            //初始化下层平台
            this.serverEngine.SetServerID(this.serverID);
            // Cluster mode is set on the transport for standalone engines too. Registering this
            // object as channel manager routes new connections through AllowConnection.
            this.serverEngine.SetClusterMode(true);
            this.serverEngine.SetChannelManager(this);
            this.serverEngine.SetLogger(this.logger);
            this.serverEngine.SetIPAddressBinding(this.ipAddressBinding);
            this.serverEngine.SetPort(port);
            this.serverEngine.SetMaxMessageLength(ESPlus.GlobalUtil.MaxLengthOfMessage);
            this.serverEngine.SetIdentity(localIdentity);
            this.serverEngine.SetSessionHandler(roomConnector);
            this.serverEngine.SetNotifier(this.tokenManager);
            // When expired, this second SetSessionHandler call replaces the room connector set
            // just above, so messages no longer reach the controllers.
            if (expired)
            {
                this.serverEngine.SetSessionHandler(new ServiceSessionHandler());
            }
            this.serverEngine.SocketSendBuffSize = this.configuration.SocketSendBuffSize;
            // The write timeout is given in milliseconds, for example 10 s becomes 10000. Zero or
            // negative seconds become -1.
            this.serverEngine.SetWriteTimeout(this.configuration.WriteTimeoutInSecs <= 0 ? -1 : this.configuration.WriteTimeoutInSecs * 1000);
            this.serverEngine.MaxChannelCacheSize = this.configuration.MaxChannelCacheSize;
            this.serverEngine.IPv6Enabled = this.configuration.IPv6Enabled;
            this.serverEngine.AsynConnectionEvent = this.configuration.AsynConnectionEvent;
            this.serverEngine.UncompletedSendingCount4Busy = this.configuration.UncompletedSendingCount4Busy;
            this.serverEngine.SetTcpExpiredSpanInSecs(this.configuration.TcpExpiredSpanInSecs);
        }

        /// <summary>
        /// What follows a started transport: the security log, the P2P server, the diagnostics
        /// handler and, for a cluster server, the registration with the platform server.
        /// </summary>
        internal void CompleteInitialize(int port, ActionForwarder actionForwarder, ICustomizeHandler customizeBusiness, IBasicHandler customerBasicController)
        {

            if (this.securityLogEnabled)
            {
                this.securityLogMonitor = new SecurityLogMonitor(this.userManager);
            }

            //P2P消息服务端
            if (this.enablePlayAsP2PServer)
            {
                // The P2P server listens on the main port plus one; for example, 4530 gives 4531.
                this.p2pServer = this.CreateP2PServer(port + 1);
            }

            // This call runs whether or not diagnostics are on, so the diagnostics handler always
            // holds the handlers Compose returned and the current contacts manager.
            this.diagnosticsHandler.SetHandlers(customizeBusiness, customerBasicController, this.contactsManager);

            //配置管理器
            ServerConfiguration sConfiguration = new ServerConfiguration();
            sConfiguration.ServerID = this.serverID;
            // The advertised IP is the transport's bound address or, when there is none, the
            // host's first IP.
            sConfiguration.IP = this.serverEngine.GetIPAddressBinding() ?? NetworkHelper.GetFirstIP();
            sConfiguration.Port = port;

            //集群
            if (this.serverManager != null)
            {
                this.serverManager.Logger = this.logger;
                this.serverManager.MessageSender = actionForwarder;
                this.serverManager.ServerConfig = sConfiguration;
                // ReconnectIntervalSecs is set to -1 before StartServer is called.
                this.serverManager.ReconnectIntervalSecs = -1;
                this.serverManager.UserManager = this.userManager;
                this.serverManager.PlatformCallback = this.platformCallbackHandler;
                this.serverManager.UserQueryService = this;
                this.serverManager.ClientNotifier = this.tokenManager;
                // The interruption and relogon handlers are attached before StartServer, so events
                // raised from the start onward reach PlatformConnectionInterrupted and
                // PlatformConnectionRebuild.
                this.serverManager.PassiveEngine.ConnectionInterrupted += new CbGeneric(this.OnPlatformConnectionInterrupted);
                this.serverManager.PassiveEngine.RelogonCompleted += new CbGeneric<LogonResponse>(this.OnRelogonCompleted);
                this.serverManager.StartServer(this.platformServerIP, this.platformServerPort, this);
                // The forwarder gets the cluster handler as its forward target only after
                // StartServer returns.
                actionForwarder.SetForwardTarget(this.serverManager);
            }

            // This is the last step. If anything above throws, the engine stays unstarted and the
            // guarded setters still accept changes.
            this.hasInitialized = true;
        }

        /// <summary>
        /// A server on its own is the whole platform: its users are all the users there are.
        /// </summary>
        private IPlatformUserManager CreateLocalPlatformUserManager()
        {
            // The local manager is attached to this server's user manager, so a standalone
            // server's platform users are exactly its own connected users.
            UserManagement.Platform.PlatformUserManager local = new UserManagement.Platform.PlatformUserManager();
            local.AttachUserManager(this.userManager);
            return local;
        }

        List<string> IUserQuery.QueryLoginIDs(string userID)
        {
            // An unknown user yields an empty list. Otherwise the list holds one login ID per
            // device, in the order GetDevices returns them.
            UserData userData = this.userManager.GetUserData(userID);
            return userData == null ? new List<string>() : userData.GetDevices().ConvertAll(device => device.LoginID);
        }

        internal bool IsRunning()
        {
            return this.hasInitialized;
        }

        private void OnUserEndPointNotified(string userID, IPEndPoint endPoint)
        {
            // The transport records which user owns the reported endpoint.
            this.serverEngine.AddUserEndPoint(endPoint, userID);
        }

        /// <summary>
        /// 设备断开时中断其文件传输。
        /// </summary>
        private void userManager_ClientDeviceDisconnected(LoginDeviceData cadd, DisconnectedType disconnectedType)
        {
            // fileTransferManager is null until Compose has run. Once it exists, both the transfer
            // manager and the transfer service interrupt the transfers of that user and client
            // type.
            if (this.fileTransferManager != null)
            {
                this.fileTransferManager.DisruptClientTransfers(cadd.UserID, cadd.ClientType);
                this.transferService.DisruptClientTransfers(cadd.UserID, cadd.ClientType);
            }
        }

        /// <summary>
        /// 创建端对端消息服务端
        /// </summary>
        private IP2PServer CreateP2PServer(int port)
        {
            // Initializes a P2PServerHost on the given port and returns it on the first pass. An
            // exception from Initialize propagates to CompleteInitialize.
            while (true)
            {
                P2PServerHost p2pserver = new P2PServerHost();
                IP2PServer server;
                while (true)
                {
                    p2pserver.Initialize(port);
                    server = p2pserver;
                    break;
                }
                return server;
            }
        }

        /// <summary>
        /// 停止服务器，释放资源。
        /// </summary>
        public void Close()
        {
            // Each part is null-checked, so Close also works on an engine that was never
            // initialized. The cluster handler is stopped rather than disposed.
            if (this.serverEngine != null)
            {
                this.serverEngine.Dispose();
            }
            if (this.p2pServer != null)
            {
                this.p2pServer.Dispose();
            }
            if (this.fileController != null)
            {
                this.fileController.Dispose();
            }
            if (this.fileTransferManager != null)
            {
                this.fileTransferManager.Dispose();
            }
            if (this.loginManager != null)
            {
                this.loginManager.Dispose();
            }
            if (this.serverManager != null)
            {
                this.serverManager.Stop();
            }
            // Clearing the flag turns the SendMessage overloads into no-ops and lets the guarded
            // setters change their values again.
            this.hasInitialized = false;
        }

        /// <summary>
        /// 验证新连接的首条消息，上层业务代码不要使用该方法。
        /// </summary>
        bool ChannelManagerBase.AllowConnection(IPEndPoint endPoint, ChannelStatus status, NetworkMessage message)
        {
            // Only a channel whose status is the default value has its message checked. Any other
            // status is accepted at once.
            if (status != default(ChannelStatus))
            {
                return true;
            }

            // The message type is read from the header's priority field.
            int messageType = message.GetHeader().GetPriority();
            // A first message is accepted only if it is a logon, heartbeat or query-before-login
            // message, or has type 100. Anything else is logged with the endpoint and refused.
            bool accepted = messageType == this.logonMessageType
                || messageType == this.heartBeatMessageType
                || messageType == this.queryBeforeLoginMessageType
                || messageType == 100;
            if (!accepted)
            {
                string log = String.Format("脚本处理中的客户端{0}非正常消息。(messageType={1},NegotiateResult={2},heartBeat={3})", endPoint, messageType, message.GetHeader().GetUserID(), (int)message.GetHeader().GetClientType());
                this.logger.LogWithTime(log);
            }
            return accepted;
        }

        private void OnCustomizeMessageReceived(string userID, ClientType clientType, int informationType, byte[] info, string tag)
        {
            // With no subscribers, the message is dropped and diagnostics record nothing.
            if (this.messageReceived == null)
            {
                return;
            }

            if (!this.configuration.DiagnosticsEnabled)
            {
                this.messageReceived(userID, clientType, informationType, info, tag);
                return;
            }

            // With diagnostics on, each delivery is wrapped in BeginRecord and EndRecord. If a
            // subscriber throws, failed is set and the exception is rethrown, while finally still
            // calls EndRecord with failed set to true.
            int handle = this.diagnosticsHandler.GetInfoTracker().BeginRecord(informationType, InformationStyle.DirectByRapidEngine);
            bool failed = false;
            try
            {
                this.messageReceived(userID, clientType, informationType, info, tag);
            }
            catch
            {
                failed = true;
                throw;
            }
            finally
            {
                this.diagnosticsHandler.GetInfoTracker().EndRecord(handle, failed);
            }
        }

        public void SendMessage(String tokenString, int messageType, byte[] message, String Flag, Nullable<ClientType> clientType = default(Nullable<ClientType>))
        {
            // This overload uses 1200 as the data-transfer size.
            this.SendMessage(tokenString, messageType, message, Flag, 1200, clientType);
        }

        public void SendMessage(String tokenString, int messageType, byte[] message, String Flag, int toBeUsingDataTransferSizeInBytes, Nullable<ClientType> clientType = default(Nullable<ClientType>))
        {
            // Before Initialize or after Close, nothing is sent and no error is raised. The cast
            // reaches the concrete controller that Compose created, and the sender is marked
            // ServerSide.
            if (this.hasInitialized)
            {
                ((CustomizeInfoServer.CustomizeController)this.customizeController).SendBlobWithTag(ClientType.ServerSide, tokenString, messageType, message, Flag, toBeUsingDataTransferSizeInBytes, clientType);
            }
        }

        public void SendMessage(String tokenString, ClientType receiverClientType, int messageType, byte[] message, String Flag, int maxLengthOfMessage)
        {
            // Here the receiver's client type and the length limit come from the caller, and the
            // sender is ServerSide.
            if (this.hasInitialized)
            {
                ((CustomizeInfoServer.CustomizeController)this.customizeController).SendTaggedBlob(ClientType.ServerSide, tokenString, receiverClientType, messageType, message, Flag, maxLengthOfMessage);
            }
        }

        public void SendMessage(ClientType senderClientType, String tokenString, int messageType, byte[] message, String Flag, Nullable<ClientType> clientType = default(Nullable<ClientType>))
        {
            // The caller chooses the sender type. The size passed down is
            // GlobalUtil.MaxLengthOfMessage minus 200.
            if (this.hasInitialized)
            {
                ((CustomizeInfoServer.CustomizeController)this.customizeController).SendBlobWithTag(senderClientType, tokenString, messageType, message, Flag, ESPlus.GlobalUtil.MaxLengthOfMessage - 200, clientType);
            }
        }

        public void RemoveServerToken(string serverToken)
        {
            // This method and the three cluster methods below it call the cluster handler. On a
            // standalone engine that handler is null, so calling them throws a
            // NullReferenceException.
            this.serverManager.SendNotification(serverToken);
        }

        public List<string> GetServerTokensOfCurrentServer()
        {
            // Reads from the token manager, which exists from construction, so this also works on
            // a standalone engine.
            return this.tokenManager.GetServerTokens();
        }

        public void SendToOtherServer(String targetServerID, int messageType, byte[] message)
        {
            this.serverManager.SendInformation(targetServerID, messageType, message);
        }

        public void BroadcastInCluster(int messageType, byte[] message)
        {
            this.serverManager.SendServerInformation(messageType, message);
        }

        public string GetHostServer(string tokenString)
        {
            return this.serverManager.QueryServer(tokenString);
        }

        public List<string> GetDynamicGroupMembers(string groupID)
        {
            // Returns null when the group does not exist; otherwise it returns the group's member
            // list.
            return this.dynamicGroupController.GetGroup(groupID)?.Members;
        }
    }
}
