using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App.BasicServer;
using ChannelActions;
using ClientMessaging;
using ConnectionEvents;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.Application.FileTransfering.Server;
using ESPlus.Core;
using ESPlus.FileTransceiver;
using LoginSessions;
using RapidClient;
using ResourceCipher;
using Responses;
using RoomMessaging;
using Sinks;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The client's file transfer as RapidPassiveEngine.Initialize wires it (the two managers, the
    /// FileTransferOutter and the file room's MessageHandler, with the basic handlers for logon), on
    /// the client transport against the server's file controllers as RapidServerEngine wires them,
    /// on loopback. The server's listener is behind its licence check, so its connection is handed
    /// to it as its accept engine would. The login ID is a plain user ID: the prefixed ones come from
    /// a hidden string.
    /// </summary>
    // The receiving manager keeps its temp folder in a static field (DownloadRoot), so the test
    // classes that set it run one after the other.
    [Collection("FileTransferManager.DownloadRoot")]
    public class ClientFileTransferTests : IDisposable
    {
        private class BasicHandler : IBasicHandler
        {
            public bool VerifyUser(ClientType clientType, string systemToken, string userID, string password, out string failureCause)
            {
                failureCause = null;
                return true;
            }

            public string HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query)
            {
                return null;
            }
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), "ClientFileTransferTests", Guid.NewGuid().ToString("N"));
        private readonly string serverID = StringTable.GetString(2232);
        private readonly PassThroughTlsHandler server = new PassThroughTlsHandler();
        private readonly LoginSessionManager sessions = new LoginSessionManager();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly FileServiceController serverFiles = new FileServiceController(0);
        private readonly BlockingCollection<string> serverEvents = new BlockingCollection<string>();

        private readonly FallbackConnectionInfo engine = new FallbackConnectionInfo();
        private readonly ResponseQueue responseQueue = new ResponseQueue(10, 5);
        private readonly BasicOutterClient basicOutter = new BasicOutterClient();
        private readonly FileTransferOutter fileOutter = new FileTransferOutter();
        private readonly BlockingCollection<string> clientEvents = new BlockingCollection<string>();
        private readonly MessageQueue messageQueue;

        public ClientFileTransferTests()
        {
            Directory.CreateDirectory(this.folder);
            FileTransferManagement.FileTransferManager.DownloadRoot = Path.Combine(this.folder, "temp");

            // The server side, as RapidServerEngine.Compose wires the basic and file controllers.
            LocalIdentity serverIdentity = new LocalIdentity();
            ChannelHandler serverChannelHandler = new ChannelHandler();
            BasicMessageTypeRoom serverBasicRoom = new BasicMessageTypeRoom();
            serverBasicRoom.Initialize();
            FileMessageTypeRoom serverFileRoom = new FileMessageTypeRoom();
            serverFileRoom.Initialize();
            this.sessions.SetServer(this.server);
            this.sessions.Initialize();
            UserSessions.UserManager users = new UserSessions.UserManager(this.sessions);
            UserManagement.Platform.PlatformUserManager platformUsers = new UserManagement.Platform.PlatformUserManager();
            platformUsers.AttachUserManager(users);
            ActionForwarder forwarder = new ActionForwarder();
            forwarder.SetUserManager(users);
            forwarder.SetChannelHandler(serverChannelHandler);
            forwarder.SetEngine(this.server);
            forwarder.SetLogger(new ESBasic.Loggers.EmptyAgileLogger());

            BasicServerController basicController = new BasicServerController();
            basicController.UserIpeNotified += (loginID, endPoint) => this.server.AddUserEndPoint(endPoint, loginID);
            basicController.MessageTypeRoom = serverBasicRoom;
            basicController.ContractRouter = serverIdentity;
            basicController.UserManager = users;
            basicController.ClientChannel = forwarder;
            basicController.BasicHandler = new BasicHandler();
            basicController.PlatformUserManager = platformUsers;
            basicController.DevicePairs = new List<DevicePair>();
            basicController.SubscribeUserEvents();

            FileTransferManagement.FileTransferManager serverReceiving = new FileTransferManagement.FileTransferManager();
            serverReceiving.SetLogger(null);
            FileTransferService.FileTransferManager serverSending = new FileTransferService.FileTransferManager();
            serverSending.Logger = null;
            serverReceiving.TTL4ResumedFileItem = 300;
            serverSending.Transport = forwarder;
            serverSending.ClientContext = serverIdentity;
            serverSending.SendingSpan = 1024 * 1024;
            serverSending.SendingParasProvider = new FixedSize.FixedSendingParasProvider(2048);
            serverSending.Initialize(this.serverID, serverFileRoom.FilePackageData);
            this.serverFiles.SetLogger(null);
            this.serverFiles.SetTransferService(serverSending);
            this.serverFiles.SetMessageTypeRoom(serverFileRoom);
            this.serverFiles.SetTransferManager(serverReceiving);
            this.serverFiles.SetIdentity(serverIdentity);
            this.serverFiles.SetForwarder(forwarder);
            this.serverFiles.SetTransferName(this.serverID);
            FileMessageController fileMessageController = new FileMessageController();
            fileMessageController.SetMessageTypeRoom(serverFileRoom);
            fileMessageController.SetForwarder(forwarder);
            fileMessageController.SetIdentity(serverIdentity);
            fileMessageController.SetTransferService(serverSending);
            fileMessageController.SetTransferManager(serverReceiving);
            fileMessageController.SetFileController(this.serverFiles);
            this.serverFiles.FileTransferingEvents.FileTransCompleted += project => this.serverEvents.Add("completed:" + project.ProjectID);
            this.serverFiles.FileTransferingEvents.FileTransDisruptted += (project, type, cause) => this.serverEvents.Add(project.ProjectID + ":" + type);

            this.server.SetIdentity(serverIdentity);
            this.server.SetSessionHandler(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(new ControllerBase[] { basicController, fileMessageController })), serverChannelHandler, true));
            this.listener.Start();
            this.listener.BeginAcceptTcpClient(result =>
            {
                TcpClient accepted = this.listener.EndAcceptTcpClient(result);
                this.server.OnClientConnected(accepted.GetStream(), (IPEndPoint)accepted.Client.RemoteEndPoint);
            }, null);

            // The client side, as RapidPassiveEngine.Initialize wires it.
            LocalIdentity localIdentity = new LocalIdentity(MSideHelper.DefaultClientType);
            ChannelHandler channelHandler = new ChannelHandler();
            this.responseQueue.Attach(this.engine);
            ChannelSession channel = new ChannelSession(this.responseQueue, new P2PNetworking.MessageRouter(this.engine, channelHandler, null));
            BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
            basicRoom.Initialize();
            FileMessageTypeRoom fileRoom = new FileMessageTypeRoom();
            fileRoom.Initialize();

            this.basicOutter.MessageType = basicRoom;
            this.basicOutter.Channel = channel;
            this.basicOutter.Dispatcher = localIdentity;
            this.basicOutter.StatusReporter = this.engine;
            this.basicOutter.SetUserName("alice");
            BasicRoomHandler basicHandler = new BasicRoomHandler();
            basicHandler.SetBasicOutter(this.basicOutter);
            basicHandler.SetMessageTypeRoom(basicRoom);
            basicHandler.SetLocalIdentity(localIdentity);
            basicHandler.SetEngine(this.engine);
            basicHandler.SetChannel(channel);

            FileTransferManagement.FileTransferManager fileTransferManager = new FileTransferManagement.FileTransferManager();
            fileTransferManager.SetLogger(null);
            FileTransferService.FileTransferManager fileTransferService = new FileTransferService.FileTransferManager();
            fileTransferService.Logger = null;
            fileTransferManager.TTL4ResumedFileItem = 300;
            fileTransferService.Connection = channel;
            fileTransferService.ClientContext = localIdentity;
            fileTransferService.SendingSpan = 1048576;
            fileTransferService.Initialize("alice", fileRoom.FilePackageData);
            this.fileOutter.SetLogger(null);
            this.fileOutter.SetMessageTypeRoom(fileRoom);
            this.fileOutter.SetLocalIdentity(localIdentity);
            this.fileOutter.SetChannel(channel);
            this.fileOutter.SetReceivingManager(fileTransferManager);
            this.fileOutter.SetSendingManager(fileTransferService);
            this.fileOutter.Initialize("alice");
            MessageHandler messageHandler = new MessageHandler();
            messageHandler.SetMessageTypeRoom(fileRoom);
            messageHandler.SetLocalIdentity(localIdentity);
            messageHandler.SetSendingManager(fileTransferService);
            messageHandler.SetReceivingManager(fileTransferManager);
            messageHandler.SetFileOutter(this.fileOutter);
            this.fileOutter.FileTransferingEvents.FileTransCompleted += project => this.clientEvents.Add("completed:" + project.ProjectID);
            this.fileOutter.FileTransferingEvents.FileTransDisruptted += (project, type, cause) => this.clientEvents.Add(project.ProjectID + ":" + type);

            this.messageQueue = new MessageQueue(new ControllerBase[] { basicHandler, messageHandler }, this.responseQueue);
            this.messageQueue.SetChannel(channel);
            this.messageQueue.Start();
            new RoomManager(new IMessageTypeRoom[] { basicRoom, fileRoom }, this.messageQueue).RegisterKeys();
            this.engine.SetServerAddress(new AgileIPE("127.0.0.1", ((IPEndPoint)this.listener.LocalEndpoint).Port));
            this.engine.SetLocalIdentity(localIdentity);
            this.engine.SetRoomConnector(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(this.messageQueue)), channelHandler, false));
            this.engine.Initialize();
            Assert.Equal(LogonResult.Succeed, this.basicOutter.Logon(null, "pw").LogonResult);
            this.engine.Activate();
        }

        public void Dispose()
        {
            this.fileOutter.Dispose();
            this.engine.Shutdown();
            this.messageQueue.Dispose();
            this.responseQueue.Dispose();
            this.listener.Stop();
            this.server.Dispose();
            this.sessions.Dispose();
            Directory.Delete(this.folder, true);
        }

        private string Next(BlockingCollection<string> events)
        {
            string item;
            Assert.True(events.TryTake(out item, 5000));
            return item;
        }

        [Fact]
        public void UploadAcceptedByTheServerLandsWholeOnIt()
        {
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.Combine(this.folder, "report.bin");
            File.WriteAllBytes(path, data);
            string savePath = Path.Combine(this.folder, "FileFold", "report.bin");
            this.serverFiles.FileRequestReceived += (projectID, senderID, senderType, fileName, size, resumed, comment) =>
            {
                this.serverEvents.Add(senderID + ":" + fileName + ":" + size);
                this.serverFiles.BeginReceiveFile(projectID, savePath);
            };

            IFileOutter outter = this.fileOutter;
            string id;
            outter.BeginSendFile(this.serverID, path, null, out id);

            Assert.Equal("alice:report.bin:5000", this.Next(this.serverEvents));
            Assert.Equal("completed:" + id, this.Next(this.serverEvents));
            Assert.Equal(data, File.ReadAllBytes(savePath));
            Assert.Equal("completed:" + id, this.Next(this.clientEvents));
        }

        /// <summary>
        /// The server cancelling an offer it has not answered rejects it; the client cancelling its
        /// own offer tells the server. Both ends report the project as disrupted.
        /// </summary>
        [Fact]
        public void CancelOnEitherSideIsReportedAsDisrupted()
        {
            string path = Path.Combine(this.folder, "report.bin");
            File.WriteAllBytes(path, new byte[100]);
            BlockingCollection<string> requests = new BlockingCollection<string>();
            this.serverFiles.FileRequestReceived += (projectID, senderID, senderType, fileName, size, resumed, comment) => requests.Add(projectID);

            IFileOutter outter = this.fileOutter;
            string rejected;
            outter.BeginSendFile(this.serverID, path, null, out rejected);
            this.serverFiles.CancelTransfering(this.Next(requests));
            Assert.Equal(rejected + ":" + FileTransDisrupttedType.RejectAccepting, this.Next(this.serverEvents));
            Assert.Equal(rejected + ":" + FileTransDisrupttedType.RejectAccepting, this.Next(this.clientEvents));

            string cancelled;
            outter.BeginSendFile(this.serverID, path, null, out cancelled);
            Assert.Equal(cancelled, this.Next(requests));
            outter.CancelTransfering(cancelled);
            Assert.Equal(cancelled + ":" + FileTransDisrupttedType.ActiveCancel, this.Next(this.clientEvents));
            Assert.Equal(cancelled + ":" + FileTransDisrupttedType.DestCancel, this.Next(this.serverEvents));
            Assert.Null(outter.GetProject(cancelled));
        }
    }
}
