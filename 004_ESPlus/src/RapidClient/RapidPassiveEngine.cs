/*
 * Builds and runs a passive client engine. Initialize checks the user ID and picks a logger. It
 * then wires a transport adapter, a response queue, six message-type rooms, the outters and their
 * room handlers into a message queue and room connector, connects and logs on. After a successful
 * logon it activates the connection, may set up a P2P context, starts the heartbeat and marks
 * itself initialized, which locks several setters. Handlers on the transport and outters react to
 * interruption, rebuild (relogon), push-out and contact device loss by disrupting file transfers
 * and raising the public events. QueryBeforeLogin builds a similar stack without P2P for one query
 * and then tears it down.
 */
using System;
using System.Threading.Tasks;
using ClientMessaging;
using ConnectionEvents;
using ContactMessageRouting;
using ContactsPassiveHandlers;
using EngineHeartbeat;
using FileSending;
using GroupClient;
using MessageRouting;
using Messaging;
using P2PNetworking;
using P2PSession.Dispatch;
using P2PSession.Sender;
using ResourceCipher;
using RoomMessaging;
using Responses;
using Sinks;
using Transport;

namespace RapidClient
{
	internal class RapidPassiveEngine : ESPlus.Rapid.IRapidPassiveEngine, ESPlus.Rapid.IRapidEngine {
		private ESBasic.Helpers.EventSafeTrigger eventSafeTrigger;
		/// <summary>
		/// Created and started only when SecurityLogEnabled is true at the time Initialize
		/// succeeds.
		/// </summary>
		private SessionController sessionController;
		/// <summary>
		/// Copied from the logon response. P2PController throws while it is false.
		/// </summary>
		private bool serverP2PEnabled;
		private ClientSettings clientEngine;
		private HeartBeatMonitor heartBeatMonitor;
		private ResponseQueue responseQueue;
		private MessageQueue messageQueue;
		private FileTransferManagement.FileTransferManager fileTransferManager;
		private FileTransferService.FileTransferManager fileTransferService;
		/// <summary>
		/// Set to true only at the very end of a successful Initialize and cleared by Close.
		/// IsClosed, CurrentUserID and the locked setters all read it.
		/// </summary>
		private bool initialized;
		/// <summary>
		/// Kept after Initialize so OnConnectionRebuilt can log on again with the same credentials.
		/// </summary>
		private string password;
		private LocalIdentity localIdentity;
		private string logFilePath;
		private ESBasic.Loggers.IAgileLogger logger;
		private bool securityLogEnabled;
		private BasicOutterClient basicOutter;
		private MessageOutbox customizeOutter;
		private FileTransferOutter fileOutter;
		private P2PContext p2pContext;
		private PassiveContactsHandler contactsOutter;
		private DynamicGroupOutterImpl dynamicGroupOutter;
		private int heartBeatSpanInSecs;
		private int waitResponseTimeoutInSecs;
		private SelneVex.Engine.Tcp.Passive.Sock5ProxyInfo sock5ProxyInfo;
		private string systemToken;
		/// <summary>
		/// Built in Initialize from the user ID and the default client type. This is the name
		/// passed to the outters and the P2P context.
		/// </summary>
		private string loginID;
		private string currentUserID;
		private SelneVex.AgileIPE p2pServerAddress;
		/// <summary>
		/// Read only while Initialize or QueryBeforeLogin builds the stack. Changing it later has
		/// no effect on parts that already exist.
		/// </summary>
		private bool isPaused;
		private bool autoReconnect;
		private ESPlus.Advanced.AdvancedOptions advanced;

		public event ESBasic.CbGeneric ConnectionInterrupted;
		public event ESBasic.CbGeneric ConnectionRebuildStart;
		public event ESBasic.CbGeneric<ESPlus.Application.Basic.LogonResponse> RelogonCompleted;
		public event ESBasic.CbGeneric<string, SelneVex.ClientType, int, byte[], string> MessageReceived;
		public event ESBasic.CbGeneric<SelneVex.ClientType, string, int, byte[], string> EchoMessageReceived;

		public RapidPassiveEngine()
		{
			advanced = new ESPlus.Advanced.AdvancedOptions();
			localIdentity = new LocalIdentity(SelneVex.MSideHelper.DefaultClientType);
			eventSafeTrigger = new ESBasic.Helpers.EventSafeTrigger();
		}

		internal LocalIdentity GetLocalIdentity() => localIdentity;

		public bool IsClosed {
			get { return !initialized;}
		}

		public SelneVex.AgileIPE ServerAddress {
			get { return clientEngine == null ? null : clientEngine.GetServerAddress();}
		}

		public bool Connected {
			get { return clientEngine == null ? false : clientEngine.IsConnected();}
		}

		public string LogFilePath {
			get { return logFilePath;}
			set { logFilePath = value;}
		}

		public ESBasic.Loggers.IAgileLogger Logger {
			set { logger = value;}
		}

		public bool SecurityLogEnabled {
			get { return securityLogEnabled;}
			set { securityLogEnabled = value;}
		}

		public ESPlus.Application.Basic.Passive.IBasicOutter BasicOutter {
			get { return basicOutter;}
		}

		public ESPlus.Application.CustomizeInfo.Passive.ICustomizeOutter CustomizeOutter {
			get { return customizeOutter;}
		}

		public ESPlus.Application.FileTransfering.Passive.IFileOutter FileOutter {
			get { return fileOutter;}
		}

		/// <summary>
		/// Throws when the server's logon response disabled P2P. When the server allows P2P but no
		/// P2P context was built, this returns null.
		/// </summary>
		public ESPlus.Application.P2PSession.Passive.IP2PController P2PController {
			get {
				if (!serverP2PEnabled) throw new Exception("服务器设定了不接受P2P会话");
				return p2pContext;
			}
		}

		public ESPlus.Application.Contacts.Passive.IContactsOutter ContactsOutter {
			get { return contactsOutter;}
		}

		public ESPlus.Application.DynamicGroup.Passive.IDynamicGroupOutter DynamicGroupOutter {
			get { return dynamicGroupOutter;}
		}

		public int HeartBeatSpanInSecs {
			get { return heartBeatSpanInSecs;}
			set {
				// Once initialized, assigning a different value throws, while assigning the
				// current value again is accepted. For example, a span of 10 can be set to 10 but
				// not to 20. The same rule applies to the other locked setters below, and Close
				// lifts it.
				if (initialized && value != heartBeatSpanInSecs) throw new Exception(StringTable.GetString(3304));
				heartBeatSpanInSecs = value;
			}
		}

		public int WaitResponseTimeoutInSecs {
			get { return waitResponseTimeoutInSecs;}
			set {
				if (initialized && value != waitResponseTimeoutInSecs) throw new Exception(StringTable.GetString(1724));
				waitResponseTimeoutInSecs = value;
			}
		}

		public SelneVex.Engine.Tcp.Passive.Sock5ProxyInfo Sock5ProxyInfo {
			get { return sock5ProxyInfo;}
			set {
				if (initialized && value != sock5ProxyInfo) throw new Exception(StringTable.GetString(3434));
				sock5ProxyInfo = value;
			}
		}

		public string SystemToken {
			get { return systemToken;}
			set { systemToken = value;}
		}

		public string CurrentUserID {
			get {
				// Throws until Initialize succeeds, because currentUserID is assigned only then.
				if (!initialized) throw new Exception(StringTable.GetString(3554));
				return currentUserID;
			}
		}

		public SelneVex.ClientType CurrentClientType {
			get { return SelneVex.MSideHelper.DefaultClientType;}
		}

		public SelneVex.AgileIPE P2PServerAddress {
			get { return p2pServerAddress;}
			set {
				if (initialized && value != p2pServerAddress) throw new Exception(StringTable.GetString(3668));
				p2pServerAddress = value;
			}
		}

		public bool ChannelIsBusy {
			// Reads clientEngine without a null check, so it needs Initialize or QueryBeforeLogin
			// to have created the transport first.
			get { return clientEngine.ChannelIsBusy;}
		}

		public bool GetIsPaused() => isPaused;

		public void SetIsPaused(bool value) => isPaused = value;

		public bool AutoReconnect {
			get { return autoReconnect;}
			set {
				if (initialized && value != autoReconnect) throw new Exception(StringTable.GetString(3792));
				autoReconnect = value;
			}
		}

		public ESPlus.Advanced.AdvancedOptions Advanced {
			get { return advanced;}
		}

		public ESPlus.Application.Basic.LogonResponse Initialize(string userID, string logonPassword, string serverIP, int serverPort, ESPlus.Application.CustomizeInfo.ICustomizeHandler customizeHandler)
		{
			// The user ID must be non-empty and must not start with "###" or "===", which are
			// reserved prefixes.
			if (string.IsNullOrEmpty(userID)) throw new Exception("LoginID不能为空！");
			if (userID.StartsWith("###")) throw new Exception("系统保留前缀：###");
			if (userID.StartsWith("===")) throw new Exception("系统保留前缀：\"===\"");
			loginID = SelneVex.MSideHelper.ConstructLoginID(userID, SelneVex.MSideHelper.DefaultClientType);

			// A logger given through Logger takes precedence. Otherwise, when LogFilePath is set,
			// a file logger with a change-file length of 1048576 is created; when it is not set,
			// an empty logger is used.
			if (logger == null) {
				if (logFilePath == null)
					logger = new ESBasic.Loggers.EmptyAgileLogger();
				else
				{
					var fileLogger = new ESBasic.Loggers.FileAgileLogger(logFilePath);
					fileLogger.MaxLength4ChangeFile = 1048576;
					logger = fileLogger;
				}
			}
			// The safe trigger logs through the same logger when it raises the public events.
			eventSafeTrigger.AgileLogger = logger;
			password = logonPassword;

			var channelHandler = new ChannelHandler();
			clientEngine = TransportFactory.CreateStreamAdapter(default(ChannelInfo));
			// The first argument is 0 only when CheckResponseTTL4Query and isPaused are both true;
			// otherwise it is 10. For example, with the option on and not paused, the value is 10.
			responseQueue = new ResponseQueue(advanced.CheckResponseTTL4Query && isPaused ? 0 : 10, waitResponseTimeoutInSecs);
			responseQueue.Attach(clientEngine);
			// The router starts with no packet handler. A successful P2P setup later gives it
			// p2pContext through SetPacketHandler.
			var router = new P2PNetworking.MessageRouter(clientEngine, channelHandler, null);
			var channel = new ChannelSession(responseQueue, router);

			// Each room is initialized before it is handed to its outter, its handler and the
			// RoomManager.
			var basicRoom = new ESPlus.Application.Basic.BasicMessageTypeRoom();
			basicRoom.Initialize();
			var customizeRoom = new ESPlus.Application.CustomizeInfo.CustomizeMessageTypeRoom();
			customizeRoom.Initialize();
			var fileRoom = new ESPlus.Application.FileTransfering.FileMessageTypeRoom();
			fileRoom.Initialize();
			var p2pRoom = new ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom();
			p2pRoom.Initialize();
			var contactsRoom = new ESPlus.Application.Contacts.ContactsMessageTypeRoom();
			contactsRoom.Initialize();
			var groupRoom = new ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom();
			groupRoom.Initialize();

			basicOutter = new BasicOutterClient();
			basicOutter.MessageType = basicRoom;
			basicOutter.Channel = channel;
			basicOutter.Dispatcher = localIdentity;
			basicOutter.StatusReporter = clientEngine;
			// When the server pushes this client out, OnPushedOut closes the whole engine.
			basicOutter.AddPushOutCallback(OnPushedOut);
			basicOutter.SetUserName(loginID);
			// A span of 0 is passed while paused.
			heartBeatMonitor = new HeartBeatMonitor(basicOutter, isPaused ? 0 : heartBeatSpanInSecs);

			var basicHandler = new BasicRoomHandler();
			basicHandler.SetBasicOutter(basicOutter);
			basicHandler.SetMessageTypeRoom(basicRoom);
			basicHandler.SetLocalIdentity(localIdentity);
			basicHandler.SetEngine(clientEngine);
			basicHandler.SetChannel(channel);

			customizeOutter = new MessageOutbox();
			customizeOutter.Channel(channel);
			customizeOutter.Sender(localIdentity);
			customizeOutter.MessageTypes(customizeRoom);
			customizeOutter.Initialize(loginID);

			var relayHandler = new RelayRoomHandler();
			relayHandler.SetOutbox(customizeOutter);
			relayHandler.SetLocalIdentity(localIdentity);
			relayHandler.SetCustomizeHandler(customizeHandler);
			relayHandler.SetMessageTypeRoom(customizeRoom);
			relayHandler.SetChannel(channel);
			// Received and echoed custom messages are relayed to this engine's own public events.
			relayHandler.MessageReceived += OnMessageReceived;
			relayHandler.SetEchoMessageHandler(OnEchoMessageReceived);

			// The P2P sender is created even when P2P never gets enabled. It is shared by
			// p2pRouter and, later, by the P2P context.
			var p2pSender = new P2PSessionSender(channel, localIdentity, p2pRoom);
			p2pSender.SetPeerId(loginID);
			var p2pRouter = new P2PMessageRouter();
			p2pRouter.MessageTypes(p2pRoom);
			p2pRouter.SetLocalIdentity(localIdentity);
			p2pRouter.SetSender(p2pSender);

			// The two file managers are wired crosswise. fileOutter and messageHandler take
			// fileTransferManager as the receiving manager and fileTransferService as the sending
			// manager.
			fileTransferManager = new FileTransferManagement.FileTransferManager();
			fileTransferManager.SetLogger(logger);
			fileTransferService = new FileTransferService.FileTransferManager();
			fileTransferService.Logger = logger;
			fileTransferManager.TTL4ResumedFileItem = advanced.TempFile4ResumedTTL;
			fileTransferService.Connection = channel;
			fileTransferService.ClientContext = localIdentity;
			fileTransferService.SendingSpan = 1048576;
			fileTransferService.IsPaused = advanced.UseWorkThreadPool;
			fileTransferService.Initialize(loginID, fileRoom.FilePackageData);

			fileOutter = new FileTransferOutter();
			fileOutter.SetCheckZeroSpeedSpan(advanced.CheckFileZeroSpeedSpanInSecs);
			fileOutter.SetLogger(logger);
			fileOutter.SetMessageTypeRoom(fileRoom);
			fileOutter.SetLocalIdentity(localIdentity);
			fileOutter.SetChannel(channel);
			fileOutter.SetReceivingManager(fileTransferManager);
			fileOutter.SetSendingManager(fileTransferService);
			fileOutter.Initialize(loginID);

			var messageHandler = new MessageHandler();
			messageHandler.SetMessageTypeRoom(fileRoom);
			messageHandler.SetLocalIdentity(localIdentity);
			messageHandler.SetSendingManager(fileTransferService);
			messageHandler.SetReceivingManager(fileTransferManager);
			messageHandler.SetFileOutter(fileOutter);

			contactsOutter = new PassiveContactsHandler();
			contactsOutter.SetChannel(channel);
			contactsOutter.SetTransport(localIdentity);
			contactsOutter.SetMessageTypeRoom(contactsRoom);
			contactsOutter.SetRequestFormatter(clientEngine);
			contactsOutter.ContactsDeviceDisconnected += OnContactsDeviceDisconnected;
			contactsOutter.Start(loginID);

			var roomDispatcher = new RoomDispatcher();
			roomDispatcher.SetMessageTypeRoom(contactsRoom);
			roomDispatcher.SetContactsOutter(contactsOutter);
			roomDispatcher.SetLocalIdentity(localIdentity);

			dynamicGroupOutter = new DynamicGroupOutterImpl();
			dynamicGroupOutter.SetChannel(channel);
			dynamicGroupOutter.SetLocalIdentity(localIdentity);
			dynamicGroupOutter.SetMessageTypeRoom(groupRoom);
			dynamicGroupOutter.SetEngine(clientEngine);
			dynamicGroupOutter.SetCurrentUserId(loginID);

			var roomSender = new RoomSender();
			roomSender.SetMessageTypeRoom(groupRoom);
			roomSender.SetLocalIdentity(localIdentity);
			roomSender.SetDynamicGroupOutter(dynamicGroupOutter);

			// These six controllers handle the messages the queue takes in, and the queue shares
			// the response queue.
			var controllers = new ControllerBase[] { basicHandler, relayHandler, messageHandler, roomDispatcher, roomSender, p2pRouter };
			messageQueue = new MessageQueue(controllers, responseQueue);
			// Asynchronous dispatch is used only when the advanced option is on and the engine is
			// not paused.
			messageQueue.SetAsyncEnabled(advanced.AsynMessageQueueEnabled && !isPaused);
			messageQueue.SetChannel(channel);
			messageQueue.SetLogger(logger);
			messageQueue.Start();

			// RoomManager registers the keys of all six rooms with the message queue.
			var roomManager = new RoomManager(new ESPlus.Core.IMessageTypeRoom[] { basicRoom, customizeRoom, fileRoom, contactsRoom, groupRoom, p2pRoom }, messageQueue);
			roomManager.RegisterKeys();
			// The connector wraps the message queue as both source and send target. It shares
			// channelHandler with the router, and the transport gets it below through
			// SetRoomConnector.
			var roomConnector = new RoomConnector(new SendTargetAdapter(new MessageSourceAdapter(messageQueue)), channelHandler, false);
			roomConnector.SetLogger(logger);

			clientEngine.SetLogger(logger);
			clientEngine.Sock5ProxyInfo = sock5ProxyInfo;
			clientEngine.SetServerAddress(new SelneVex.AgileIPE(serverIP, serverPort));
			clientEngine.SetLocalIdentity(localIdentity);
			clientEngine.SetRoomConnector(roomConnector);
			clientEngine.SetMaxMessageLength(ESPlus.GlobalUtil.MaxLengthOfMessage);
			// Auto-reconnect stays off while connecting and logging on. The user's AutoReconnect
			// value is applied only after logon succeeds.
			clientEngine.AutoReconnect = false;
			// A non-positive WriteTimeoutInSecs gives -1; otherwise seconds are turned into
			// milliseconds. For example, 5 becomes 5000.
			clientEngine.SetWriteTimeout(advanced.WriteTimeoutInSecs <= 0 ? -1 : advanced.WriteTimeoutInSecs * 1000);
			clientEngine.SocketSendBuffSize = advanced.SocketSendBuffSize;
			clientEngine.UncompletedSendingCount4Busy = advanced.UncompletedSendingCount4Busy;
			// Handlers are attached before Initialize so that they are in place once the transport
			// starts.
			clientEngine.ConnectionInterrupted += OnConnectionInterrupted;
			clientEngine.SetRebuildCompletedCallback(OnConnectionRebuilt);
			clientEngine.ConnectionRebuildStart += OnConnectionRebuildStart;
			clientEngine.Initialize();

			ESPlus.Application.Basic.LogonFullResponse response;
			try
			{
				// If Logon throws, the transport is shut down, the parts are released and the
				// exception is rethrown.
				response = basicOutter.Logon(systemToken, password);
			}
			catch
			{
				clientEngine.Shutdown();
				this.ReleaseParts();
				throw;
			}
			// On a failed logon the connection is shut down, the started parts are released and
			// initialized stays false. The locked setters remain usable and Initialize can be
			// called again, which builds a fresh stack.
			if (response.LogonResult != ESPlus.Application.Basic.LogonResult.Succeed)
			{
				clientEngine.Shutdown();
				this.ReleaseParts();
				return response;
			}

			// The connection is activated only after a successful logon.
			clientEngine.Activate();
			serverP2PEnabled = response.P2PEnabled;
			messageQueue.SetGroupRelationEnabled(response.GroupRelationEnabled);
			// A P2P context is built only when the server allows P2P, Advanced.P2PEnabled is on
			// and the engine is not paused.
			if (serverP2PEnabled && advanced.P2PEnabled && !isPaused)
			{
				// When the server asks to act as the P2P server and no address was set, the main
				// server's IP with port + 1 is used. For example, port 4530 gives 4531. The field
				// keeps this value, so later Initialize calls reuse it.
				if (response.UseAsP2PServer && p2pServerAddress == null)
				{
					p2pServerAddress = new SelneVex.AgileIPE(clientEngine.GetServerAddress().IPAddress, clientEngine.GetServerAddress().Port + 1);
				}
				if (p2pServerAddress != null)
				{
					p2pContext = new P2PContext();
					p2pContext.SetP2PServerAddress(p2pServerAddress);
					p2pContext.SetLogger(logger);
					p2pContext.SetEngine(clientEngine);
					p2pContext.SetSessionSender(p2pSender);
					p2pContext.SetMessageTypeRoom(p2pRoom);
					p2pContext.P2PChannelClosed += OnP2PChannelClosed;
					p2pContext.Initialize(loginID, securityLogEnabled);
					// From here on the router, the P2P router and the file sending service all use
					// the same P2P context.
					router.SetPacketHandler(p2pContext);
					p2pRouter.Initialize(p2pContext);
					fileTransferService.SendingParasProvider = new P2PRoomArgs(p2pContext);
				}
			}

			if (securityLogEnabled)
			{
				sessionController = new SessionController(clientEngine, basicOutter, logger);
				sessionController.Start();
			}

			// The heartbeat starts and one heartbeat is sent at once. Only then is the engine
			// marked initialized and the user's auto-reconnect setting applied.
			heartBeatMonitor.Start();
			basicOutter.SendHeartBeatMessage();
			currentUserID = userID;
			initialized = true;
			clientEngine.AutoReconnect = autoReconnect;
			return response;
		}

		private void OnEchoMessageReceived(SelneVex.ClientType a, string b, int c, byte[] d, string e)
		{
			// The event is raised only when it has subscribers. The arguments are passed through
			// unchanged.
			if (EchoMessageReceived != null) EchoMessageReceived(a, b, c, d, e);
		}

		private void OnMessageReceived(string a, SelneVex.ClientType b, int c, byte[] d, string e)
		{
			if (MessageReceived != null) MessageReceived(a, b, c, d, e);
		}

		private void OnPushedOut()
		{
			// Close runs on a thread-pool task, so the push-out callback returns without waiting
			// for teardown.
			Task.Run(Close);
		}

		private void OnConnectionRebuildStart()
		{
			// Raised through the safe trigger under the event's name, with no arguments.
			eventSafeTrigger.Action("ConnectionRebuildStart", ConnectionRebuildStart);
		}

		private void OnP2PChannelClosed(ESPlus.Application.P2PSession.Passive.P2PChannelState state)
		{
			// Only reliable channels matter here. Closing one disrupts sender transfers in one
			// manager and accepter transfers in the other for that destination user.
			if (!state.Reliable) return;
			fileTransferManager.DisruptSenderTransfers(state.DestUserID);
			fileTransferService.DisruptAccepterTransfers(state.DestUserID);
		}

		private void OnConnectionRebuilt()
		{
			try {
				// Logs on again with the stored token and password. On success it reactivates the
				// connection, restarts the heartbeat, sends one heartbeat and tells fileOutter
				// about the reconnect.
				ESPlus.Application.Basic.LogonResponse response = basicOutter.Logon(systemToken, password);
				if (response.LogonResult == ESPlus.Application.Basic.LogonResult.Succeed)
				{
					clientEngine.Activate();
					heartBeatMonitor.Start();
					basicOutter.SendHeartBeatMessage();
					fileOutter.OnReconnected();
				}
				else
				{
					// On a rejected relogon, auto-reconnect is turned off so no further rebuilds
					// are attempted. RelogonCompleted is still raised with the rejection.
					clientEngine.AutoReconnect = false;
				}
				eventSafeTrigger.Action<ESPlus.Application.Basic.LogonResponse>("RelogonCompleted", RelogonCompleted, response);
			}
			catch (Exception ex) {
				// When Logon throws, subscribers get a Failed response that carries the exception
				// message, with the three flags set to false.
				ESPlus.Application.Basic.LogonFullResponse failed = new ESPlus.Application.Basic.LogonFullResponse(ESPlus.Application.Basic.LogonResult.Failed, ex.Message, false, false, false);
				eventSafeTrigger.Action<ESPlus.Application.Basic.LogonResponse>("RelogonCompleted", RelogonCompleted, failed);
			}
		}

		private void OnConnectionInterrupted()
		{
			try {
				// All transfers in both managers are disrupted and the heartbeat stops before
				// subscribers hear of the interruption. Any exception is caught and dropped, and
				// the steps after the one that threw are skipped.
				fileTransferManager.DisruptAllTransfers();
				fileTransferService.DisruptAllTransfers();
				heartBeatMonitor.Stop();
				eventSafeTrigger.Action("ConnectionInterrupted", ConnectionInterrupted);
			}
			catch {
			}
		}

		private void OnContactsDeviceDisconnected(string a, SelneVex.ClientType b)
		{
			// Transfers with that user and client type are disrupted in both managers. Its P2P
			// channels are closed only when a P2P context exists.
			fileTransferManager.DisruptClientTransfers(a, b);
			fileTransferService.DisruptClientTransfers(a, b);
			if (p2pContext != null)
			{
				p2pContext.CloseChannels(a, b);
			}
		}

		public void Close()
		{
			// Does nothing until a stack has been built. Auto-reconnect is turned off before the
			// transport is disposed. Clearing initialized at the end unlocks the setters again.
			if (clientEngine == null) return;
			heartBeatMonitor.Stop();
			this.ReleaseParts();
			clientEngine.AutoReconnect = false;
			clientEngine.Dispose();
			if (p2pContext != null)
			{
				p2pContext.Dispose();
			}
			initialized = false;
		}

		public void CloseConnection(bool a)
		{
			clientEngine.CloseConnection(a);
		}

		public void SendMessage(string targetId, int messageType, byte[] payload, string tag, bool reliable = false, SelneVex.IProgressObserver observer = null)
		{
			// The default segment size is 200 below GlobalUtil.MaxLengthOfMessage. For example, a
			// maximum of 1000 would give segments of 800.
			SendMessage(targetId, messageType, payload, tag, ESPlus.GlobalUtil.MaxLengthOfMessage - 200, reliable, observer);
		}

		public void SendMessage(string targetId, int messageType, byte[] payload, string tag, int segmentSize, bool reliable = false, SelneVex.IProgressObserver observer = null)
		{
			customizeOutter.SendBlobAndTag(targetId, messageType, payload, tag, segmentSize, reliable, observer);
		}

		public void SendMessageToSpecialDevice(string targetId, SelneVex.ClientType clientType, int messageType, byte[] payload, string tag)
		{
			customizeOutter.SendBlobAndTagToClient(targetId, clientType, messageType, payload, tag);
		}

		public void SendMessage(string targetId, int messageType, byte[] payload, string tag, int segmentSize, ESPlus.Application.ResultHandler resultCallback, object callbackState, bool reliable)
		{
			// Returns at once. The send runs on a thread-pool task, and the callback hears the
			// result from there.
			Task.Run(() => SendMessageWithCallback(targetId, messageType, payload, tag, segmentSize, resultCallback, callbackState, reliable));
		}

		private void SendMessageWithCallback(string a, int b, byte[] c, string d, int e, ESPlus.Application.ResultHandler f, object g, bool h = false)
		{
			try
			{
				// The callback gets true when the send returns and false when it throws, together
				// with the caller's state object.
				SendMessage(a, b, c, d, e, h, null);
				if (f != null)
				{
					f(true, g);
				}
			}
			catch (Exception)
			{
				if (f != null)
				{
					f(false, g);
				}
			}
		}

		public string QueryBeforeLogin(string serverIP, int serverPort, int queryType, string query)
		{
			// Throws once Initialize has succeeded, because this call replaces the same fields
			// that the live engine uses.
			if (initialized) throw new Exception("Has initialized!");

			var channelHandler = new ChannelHandler();
			// This builds the same stack as Initialize, but without the P2P room, the P2P router
			// and the custom handler.
			clientEngine = TransportFactory.CreateStreamAdapter(default(ChannelInfo));
			responseQueue = new ResponseQueue(advanced.CheckResponseTTL4Query && isPaused ? 0 : 10, waitResponseTimeoutInSecs);
			responseQueue.Attach(clientEngine);
			var router = new P2PNetworking.MessageRouter(clientEngine, channelHandler, null);
			var channel = new ChannelSession(responseQueue, router);

			var basicRoom = new ESPlus.Application.Basic.BasicMessageTypeRoom();
			basicRoom.Initialize();
			var customizeRoom = new ESPlus.Application.CustomizeInfo.CustomizeMessageTypeRoom();
			customizeRoom.Initialize();
			var fileRoom = new ESPlus.Application.FileTransfering.FileMessageTypeRoom();
			fileRoom.Initialize();
			var contactsRoom = new ESPlus.Application.Contacts.ContactsMessageTypeRoom();
			contactsRoom.Initialize();
			var groupRoom = new ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom();
			groupRoom.Initialize();

			basicOutter = new BasicOutterClient();
			basicOutter.MessageType = basicRoom;
			basicOutter.Channel = channel;
			basicOutter.Dispatcher = localIdentity;
			basicOutter.StatusReporter = clientEngine;
			basicOutter.AddPushOutCallback(OnPushedOut);
			basicOutter.SetUserName(loginID);
			heartBeatMonitor = new HeartBeatMonitor(basicOutter, isPaused ? 0 : heartBeatSpanInSecs);

			var basicHandler = new BasicRoomHandler();
			basicHandler.SetBasicOutter(basicOutter);
			basicHandler.SetMessageTypeRoom(basicRoom);
			basicHandler.SetLocalIdentity(localIdentity);
			basicHandler.SetEngine(clientEngine);
			basicHandler.SetChannel(channel);

			customizeOutter = new MessageOutbox();
			customizeOutter.Channel(channel);
			customizeOutter.Sender(localIdentity);
			customizeOutter.MessageTypes(customizeRoom);
			customizeOutter.Initialize(loginID);

			var relayHandler = new RelayRoomHandler();
			relayHandler.SetOutbox(customizeOutter);
			relayHandler.SetLocalIdentity(localIdentity);
			relayHandler.SetMessageTypeRoom(customizeRoom);
			relayHandler.SetChannel(channel);
			relayHandler.MessageReceived += OnMessageReceived;
			relayHandler.SetEchoMessageHandler(OnEchoMessageReceived);

			fileTransferManager = new FileTransferManagement.FileTransferManager();
			fileTransferManager.SetLogger(logger);
			fileTransferService = new FileTransferService.FileTransferManager();
			fileTransferService.Logger = logger;
			fileTransferManager.TTL4ResumedFileItem = advanced.TempFile4ResumedTTL;
			fileTransferService.Connection = channel;
			fileTransferService.ClientContext = localIdentity;
			fileTransferService.SendingSpan = 1048576;
			fileTransferService.IsPaused = advanced.UseWorkThreadPool;
			fileTransferService.Initialize(loginID, fileRoom.FilePackageData);

			fileOutter = new FileTransferOutter();
			fileOutter.SetCheckZeroSpeedSpan(advanced.CheckFileZeroSpeedSpanInSecs);
			fileOutter.SetLogger(logger);
			fileOutter.SetMessageTypeRoom(fileRoom);
			fileOutter.SetLocalIdentity(localIdentity);
			fileOutter.SetChannel(channel);
			fileOutter.SetReceivingManager(fileTransferManager);
			fileOutter.SetSendingManager(fileTransferService);
			fileOutter.Initialize(loginID);

			var messageHandler = new MessageHandler();
			messageHandler.SetMessageTypeRoom(fileRoom);
			messageHandler.SetLocalIdentity(localIdentity);
			messageHandler.SetSendingManager(fileTransferService);
			messageHandler.SetReceivingManager(fileTransferManager);
			messageHandler.SetFileOutter(fileOutter);

			contactsOutter = new PassiveContactsHandler();
			contactsOutter.SetChannel(channel);
			contactsOutter.SetTransport(localIdentity);
			contactsOutter.SetMessageTypeRoom(contactsRoom);
			contactsOutter.SetRequestFormatter(clientEngine);
			contactsOutter.ContactsDeviceDisconnected += OnContactsDeviceDisconnected;
			contactsOutter.Start(loginID);

			var roomDispatcher = new RoomDispatcher();
			roomDispatcher.SetMessageTypeRoom(contactsRoom);
			roomDispatcher.SetContactsOutter(contactsOutter);
			roomDispatcher.SetLocalIdentity(localIdentity);

			dynamicGroupOutter = new DynamicGroupOutterImpl();
			dynamicGroupOutter.SetChannel(channel);
			dynamicGroupOutter.SetLocalIdentity(localIdentity);
			dynamicGroupOutter.SetMessageTypeRoom(groupRoom);
			dynamicGroupOutter.SetEngine(clientEngine);
			dynamicGroupOutter.SetCurrentUserId(loginID);

			var roomSender = new RoomSender();
			roomSender.SetMessageTypeRoom(groupRoom);
			roomSender.SetLocalIdentity(localIdentity);
			roomSender.SetDynamicGroupOutter(dynamicGroupOutter);

			var controllers = new ControllerBase[] { basicHandler, relayHandler, messageHandler, roomDispatcher, roomSender };
			messageQueue = new MessageQueue(controllers, responseQueue);
			messageQueue.SetAsyncEnabled(advanced.AsynMessageQueueEnabled && !isPaused);
			messageQueue.SetChannel(channel);
			messageQueue.SetLogger(logger);
			messageQueue.Start();

			var roomManager = new RoomManager(new ESPlus.Core.IMessageTypeRoom[] { basicRoom, customizeRoom, fileRoom, contactsRoom, groupRoom }, messageQueue);
			roomManager.RegisterKeys();
			var roomConnector = new RoomConnector(new SendTargetAdapter(new MessageSourceAdapter(messageQueue)), channelHandler, false);
			roomConnector.SetLogger(logger);

			clientEngine.SetLogger(logger);
			clientEngine.Sock5ProxyInfo = sock5ProxyInfo;
			clientEngine.SetServerAddress(new SelneVex.AgileIPE(serverIP, serverPort));
			clientEngine.SetLocalIdentity(localIdentity);
			clientEngine.SetRoomConnector(roomConnector);
			clientEngine.SetMaxMessageLength(ESPlus.GlobalUtil.MaxLengthOfMessage);
			clientEngine.AutoReconnect = false;
			clientEngine.SetWriteTimeout(advanced.WriteTimeoutInSecs <= 0 ? -1 : advanced.WriteTimeoutInSecs * 1000);
			clientEngine.SocketSendBuffSize = advanced.SocketSendBuffSize;
			clientEngine.SocketReceiveBuffSize = advanced.SocketReceiveBuffSize;
			clientEngine.UncompletedSendingCount4Busy = advanced.UncompletedSendingCount4Busy;
			clientEngine.ConnectionInterrupted += OnConnectionInterrupted;
			clientEngine.SetRebuildCompletedCallback(OnConnectionRebuilt);
			clientEngine.ConnectionRebuildStart += OnConnectionRebuildStart;
			clientEngine.Initialize();

			string result;
			try
			{
				// The finally block always shuts the transport down and releases the parts,
				// whether the query returns or throws. The result is returned after teardown.
				result = basicOutter.QueryBeforeLogin(queryType, query);
			}
			finally
			{
				clientEngine.Shutdown();
				this.ReleaseParts();
			}
			return result;
		}

		private void ReleaseParts()
		{
			// Disposes the response queue, the message queue, fileOutter and the receiving-side
			// file manager. The heartbeat, the transport and the other outters are left to the
			// caller.
			responseQueue.Dispose();
			messageQueue.Dispose();
			fileOutter.Dispose();
			fileTransferManager.Dispose();
		}
	}
}
