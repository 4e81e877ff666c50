using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.BasicServer;
using ChannelActions;
using ClientMessaging;
using ConnectionEvents;
using ContactMessageRouting;
using ContactsPassiveHandlers;
using ESPlus.Advanced;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.Contacts;
using ESPlus.Application.Contacts.Passive;
using ESPlus.Application.Contacts.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.DynamicGroup;
using ESPlus.Application.DynamicGroup.Passive;
using ESPlus.Application.P2PSession;
using ESPlus.Core;
using LoginSessions;
using MessageRouting;
using Messaging;
using P2PSession.Dispatch;
using P2PSession.Sender;
using RapidClient;
using Responses;
using RoomMessaging;
using SelneVex.Server.UserManagement;
using Sinks;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The client engine's handlers and outters, wired as RapidPassiveEngine.Initialize wires them
    /// (without its file parts; P2PTests starts the P2P parts), on the client transport against
    /// the server's basic, customize and contacts controllers on the server transport, on
    /// loopback. The server's listener is behind its licence check, so its connections are handed
    /// to it as its accept engine would. Login IDs are plain user IDs: the prefixed ones come from
    /// a hidden string.
    /// </summary>
    public class ClientHandlersTests : IDisposable
    {
        internal class BasicHandler : IBasicHandler
        {
            public bool VerifyUser(ClientType clientType, string systemToken, string userID, string password, out string failureCause)
            {
                failureCause = password == "pw" ? null : "wrong password";
                return failureCause == null;
            }

            public string HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query)
            {
                return null;
            }
        }

        internal class Handler : ICustomizeHandler
        {
            public readonly BlockingCollection<string> Informations = new BlockingCollection<string>();

            public void HandleInformation(string sourceUserID, ClientType clientType, int informationType, byte[] info)
            {
                this.Informations.Add(sourceUserID + ":" + informationType + ":" + Encoding.UTF8.GetString(info));
            }

            public byte[] HandleQuery(string sourceUserID, ClientType clientType, int requestInfoType, byte[] requestInfo)
            {
                return Encoding.UTF8.GetBytes(sourceUserID + ":" + requestInfoType + ":" + Encoding.UTF8.GetString(requestInfo));
            }
        }

        /// <summary>
        /// The client side as the engine's Initialize builds it. The async queue is the engine's
        /// with AsynMessageQueueEnabled: the P2P router answers an invite with a query to the
        /// server, whose answer the receiving thread must be free to read.
        /// </summary>
        internal class Client : IDisposable
        {
            public readonly FallbackConnectionInfo Engine = new FallbackConnectionInfo();
            public readonly ResponseQueue ResponseQueue = new ResponseQueue(10, 5);
            public readonly BasicOutterClient BasicOutter = new BasicOutterClient();
            public readonly MessageOutbox CustomizeOutter = new MessageOutbox();
            public readonly IContactsOutter ContactsOutter;
            public readonly IDynamicGroupOutter DynamicGroupOutter;
            public readonly Handler Handler = new Handler();
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
            public P2PContext P2P;
            private readonly MessageQueue messageQueue;
            private readonly string loginID;
            private readonly P2PNetworking.MessageRouter router;
            private readonly P2PSessionMessageTypeRoom p2pRoom = new P2PSessionMessageTypeRoom();
            private readonly P2PSessionSender p2pSender;
            private readonly P2PMessageRouter p2pRouter = new P2PMessageRouter();

            public Client(string loginID, int port, bool asyncQueue = false)
            {
                this.loginID = loginID;
                LocalIdentity localIdentity = new LocalIdentity(MSideHelper.DefaultClientType);
                ChannelHandler channelHandler = new ChannelHandler();
                this.ResponseQueue.Attach(this.Engine);
                this.router = new P2PNetworking.MessageRouter(this.Engine, channelHandler, null);
                ChannelSession channel = new ChannelSession(this.ResponseQueue, this.router);

                BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
                basicRoom.Initialize();
                CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
                customizeRoom.Initialize();
                ContactsMessageTypeRoom contactsRoom = new ContactsMessageTypeRoom();
                contactsRoom.Initialize();
                DynamicGroupMessageTypeRoom groupRoom = new DynamicGroupMessageTypeRoom();
                groupRoom.Initialize();

                this.BasicOutter.MessageType = basicRoom;
                this.BasicOutter.Channel = channel;
                this.BasicOutter.Dispatcher = localIdentity;
                this.BasicOutter.StatusReporter = this.Engine;
                this.BasicOutter.SetUserName(loginID);

                BasicRoomHandler basicHandler = new BasicRoomHandler();
                basicHandler.SetBasicOutter(this.BasicOutter);
                basicHandler.SetMessageTypeRoom(basicRoom);
                basicHandler.SetLocalIdentity(localIdentity);
                basicHandler.SetEngine(this.Engine);
                basicHandler.SetChannel(channel);

                this.CustomizeOutter.Channel(channel);
                this.CustomizeOutter.Sender(localIdentity);
                this.CustomizeOutter.MessageTypes(customizeRoom);
                this.CustomizeOutter.Initialize(loginID);

                RelayRoomHandler relayHandler = new RelayRoomHandler();
                relayHandler.SetOutbox(this.CustomizeOutter);
                relayHandler.SetLocalIdentity(localIdentity);
                relayHandler.SetCustomizeHandler(this.Handler);
                relayHandler.SetMessageTypeRoom(customizeRoom);
                relayHandler.SetChannel(channel);
                relayHandler.MessageReceived += (userID, clientType, type, message, tag) => this.Received.Add(userID + ":" + type + ":" + Encoding.UTF8.GetString(message) + ":" + tag);

                PassiveContactsHandler contactsOutter = new PassiveContactsHandler();
                this.ContactsOutter = contactsOutter;
                contactsOutter.SetChannel(channel);
                contactsOutter.SetTransport(localIdentity);
                contactsOutter.SetMessageTypeRoom(contactsRoom);
                contactsOutter.SetRequestFormatter(this.Engine);
                contactsOutter.Start(loginID);

                RoomDispatcher roomDispatcher = new RoomDispatcher();
                roomDispatcher.SetMessageTypeRoom(contactsRoom);
                roomDispatcher.SetContactsOutter(contactsOutter);
                roomDispatcher.SetLocalIdentity(localIdentity);

                GroupClient.DynamicGroupOutterImpl groupOutter = new GroupClient.DynamicGroupOutterImpl();
                this.DynamicGroupOutter = groupOutter;
                groupOutter.SetChannel(channel);
                groupOutter.SetLocalIdentity(localIdentity);
                groupOutter.SetMessageTypeRoom(groupRoom);
                groupOutter.SetEngine(this.Engine);
                groupOutter.SetCurrentUserId(loginID);
                RoomSender roomSender = new RoomSender();
                roomSender.SetMessageTypeRoom(groupRoom);
                roomSender.SetLocalIdentity(localIdentity);
                roomSender.SetDynamicGroupOutter(groupOutter);

                this.p2pRoom.Initialize();
                this.p2pSender = new P2PSessionSender(channel, localIdentity, this.p2pRoom);
                this.p2pSender.SetPeerId(loginID);
                this.p2pRouter.MessageTypes(this.p2pRoom);
                this.p2pRouter.SetLocalIdentity(localIdentity);
                this.p2pRouter.SetSender(this.p2pSender);

                this.messageQueue = new MessageQueue(new ControllerBase[] { basicHandler, relayHandler, roomDispatcher, roomSender, this.p2pRouter }, this.ResponseQueue);
                this.messageQueue.SetAsyncEnabled(asyncQueue);
                this.messageQueue.SetChannel(channel);
                this.messageQueue.Start();
                new RoomManager(new IMessageTypeRoom[] { basicRoom, customizeRoom, contactsRoom, groupRoom, this.p2pRoom }, this.messageQueue).RegisterKeys();
                RoomConnector roomConnector = new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(this.messageQueue)), channelHandler, false);

                this.Engine.SetServerAddress(new AgileIPE("127.0.0.1", port));
                this.Engine.SetLocalIdentity(localIdentity);
                this.Engine.SetRoomConnector(roomConnector);
                this.Engine.Initialize();
            }

            public LogonFullResponse Logon(string password)
            {
                LogonFullResponse response = this.BasicOutter.Logon(null, password);
                if (response.LogonResult == LogonResult.Succeed)
                {
                    this.Engine.Activate();
                }
                return response;
            }

            /// <summary>
            /// The engine's P2P setup after a logon, from the server's answer to the public-IP
            /// query on (that answer needs a login ID with a device prefix).
            /// </summary>
            public void StartP2P(int p2pServerPort)
            {
                this.P2P = new P2PContext();
                this.P2P.SetP2PServerAddress(new AgileIPE("127.0.0.1", p2pServerPort));
                this.P2P.SetLogger(null);
                this.P2P.SetEngine(this.Engine);
                this.P2P.SetSessionSender(this.p2pSender);
                this.P2P.SetMessageTypeRoom(this.p2pRoom);
                this.P2P.Initialize(this.loginID, false, "127.0.0.1");
                this.router.SetPacketHandler(this.P2P);
                this.p2pRouter.Initialize(this.P2P);
            }

            public void Dispose()
            {
                this.P2P?.Dispose();
                this.Engine.Shutdown();
                this.messageQueue.Dispose();
                this.ResponseQueue.Dispose();
            }
        }

        private readonly PassThroughTlsHandler server = new PassThroughTlsHandler();
        private readonly LoginSessionManager sessions = new LoginSessionManager();
        private readonly UserSessions.UserManager users;
        private readonly Handler serverHandler = new Handler();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Client> clients = new List<Client>();

        /// <summary>
        /// The server side as RapidServerEngine.Compose wires these controllers.
        /// </summary>
        public ClientHandlersTests()
        {
            LocalIdentity localIdentity = new LocalIdentity();
            ChannelHandler channelHandler = new ChannelHandler();
            BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
            basicRoom.Initialize();
            CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
            customizeRoom.Initialize();
            ContactsMessageTypeRoom contactsRoom = new ContactsMessageTypeRoom();
            contactsRoom.Initialize();
            DynamicGroupMessageTypeRoom groupRoom = new DynamicGroupMessageTypeRoom();
            groupRoom.Initialize();

            this.sessions.SetServer(this.server);
            this.sessions.Initialize();
            this.users = new UserSessions.UserManager(this.sessions);
            UserManagement.Platform.PlatformUserManager platformUsers = new UserManagement.Platform.PlatformUserManager();
            platformUsers.AttachUserManager(this.users);

            ActionForwarder forwarder = new ActionForwarder();
            forwarder.SetUserManager(this.users);
            forwarder.SetChannelHandler(channelHandler);
            forwarder.SetEngine(this.server);
            forwarder.SetLogger(new ESBasic.Loggers.EmptyAgileLogger());

            BasicServerController basicController = new BasicServerController();
            basicController.UserIpeNotified += (loginID, endPoint) => this.server.AddUserEndPoint(endPoint, loginID);
            basicController.MessageTypeRoom = basicRoom;
            basicController.ContractRouter = localIdentity;
            basicController.UserManager = this.users;
            basicController.ClientChannel = forwarder;
            basicController.BasicHandler = new BasicHandler();
            basicController.PlatformUserManager = platformUsers;
            basicController.DevicePairs = new List<DevicePair>();
            basicController.SubscribeUserEvents();

            CustomizeInfoServer.CustomizeController customizeController = new CustomizeInfoServer.CustomizeController();
            customizeController.MessageFactory = localIdentity;
            customizeController.CustomizeHandler = this.serverHandler;
            customizeController.MessageType = customizeRoom;
            customizeController.MessageSender = forwarder;
            customizeController.UserManager = this.users;
            customizeController.MessageTimeout = 5;
            customizeController.PlatformUserManager = platformUsers;
            customizeController.Initialize(CustomizeInfoHandleMode.IocpDirectly, 1);

            ContactsServiceController contactsController = new ContactsServiceController();
            contactsController.ContactsConnectedNotifyEnabled = true;
            contactsController.ContactsDisconnectedNotifyEnabled = true;
            contactsController.SetMessageTypeRoom(contactsRoom);
            contactsController.SetIdentity(localIdentity);
            contactsController.SetForwarder(forwarder);
            contactsController.SetUserManager(this.users);
            contactsController.SetContactsManager(new DefaultContactsManager { UserManager = this.users });
            contactsController.SetPlatformUserManager(platformUsers);
            contactsController.Initialize();

            DynamicGroupControllers.DynamicGroupController groupController = new DynamicGroupControllers.DynamicGroupController();
            groupController.SetMessageTypeRoom(groupRoom);
            groupController.SetContractFactory(localIdentity);
            groupController.SetChannel(forwarder);
            groupController.SetUserManager(this.users);
            groupController.SetPlatformUserManager(platformUsers);
            groupController.SetMemberFilter(null);
            groupController.SubscribeUserEvents();

            ControllerBase[] controllers = { basicController, customizeController, contactsController, groupController };
            this.server.SetIdentity(localIdentity);
            this.server.SetSessionHandler(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(controllers)), channelHandler, true));

            this.listener.Start();
            Wire.AcceptFor(this.server, this.listener);
        }

        private Client Connect(string loginID)
        {
            Client client = new Client(loginID, ((IPEndPoint)this.listener.LocalEndpoint).Port);
            this.clients.Add(client);
            return client;
        }

        public void Dispose()
        {
            foreach (Client client in this.clients)
            {
                client.Dispose();
            }
            this.listener.Stop();
            this.server.Dispose();
            this.sessions.Dispose();
        }

        [Fact]
        public void LogonIsAnsweredByTheServerAndARefusalCarriesItsCause()
        {
            Client alice = this.Connect("alice");
            LogonFullResponse accepted = alice.Logon("pw");
            LogonFullResponse refused = this.Connect("bob").Logon("guess");

            Assert.Equal(LogonResult.Succeed, accepted.LogonResult);
            Assert.True(alice.BasicOutter.IsUserOnline("alice"));
            Assert.Equal(LogonResult.Failed, refused.LogonResult);
            Assert.Equal("wrong password", refused.FailureCause);
            Assert.False(alice.BasicOutter.IsUserOnline("bob"));
        }

        [Fact]
        public void QueryToTheServerGetsItsHandlersAnswer()
        {
            Client alice = this.Connect("alice");
            alice.Logon("pw");

            byte[] answer = alice.CustomizeOutter.Query(4, Encoding.UTF8.GetBytes("1+2"));

            Assert.Equal("alice:4:1+2", Encoding.UTF8.GetString(answer));
        }

        [Fact]
        public void InformationAndBlobSentToAnotherUserReachBothEnds()
        {
            Client alice = this.Connect("alice");
            Client bob = this.Connect("bob");
            alice.Logon("pw");
            bob.Logon("pw");

            alice.CustomizeOutter.Send("bob", 3, Encoding.UTF8.GetBytes("hi"));
            alice.CustomizeOutter.SendBlobAndTag("bob", 5, Encoding.UTF8.GetBytes(new string('x', 3000)), "t", 1024, false, null);

            string received;
            Assert.True(bob.Handler.Informations.TryTake(out received, 5000));
            Assert.Equal("alice:3:hi", received);
            Assert.True(bob.Received.TryTake(out received, 5000));
            Assert.Equal("alice:5:" + new string('x', 3000) + ":t", received);
        }

        [Fact]
        public void KickedOutUserIsToldSo()
        {
            Client alice = this.Connect("alice");
            Client bob = this.Connect("bob");
            alice.Logon("pw");
            bob.Logon("pw");
            ManualResetEventSlim kickedOut = new ManualResetEventSlim();
            bob.BasicOutter.BeingKickedOut += kickedOut.Set;

            alice.BasicOutter.KickOut("bob");

            Assert.True(kickedOut.Wait(5000));
        }

        [Fact]
        public void ContactComingAndGoingIsNoticed()
        {
            Client alice = this.Connect("alice");
            alice.Logon("pw");
            BlockingCollection<string> notices = new BlockingCollection<string>();
            alice.ContactsOutter.ContactsDeviceConnected += (userID, clientType) => notices.Add("+" + userID + ":" + clientType);
            alice.ContactsOutter.ContactsOffline += userID => notices.Add("-" + userID);

            Client bob = this.Connect("bob");
            bob.Logon("pw");
            string notice;
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal("+bob:" + MSideHelper.DefaultClientType, notice);

            bob.Engine.Shutdown();
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal("-bob", notice);
        }

        [Fact]
        public void MembersPulledIntoAGroupHearOfItAndOfItsBroadcast()
        {
            Client alice = this.Connect("alice");
            Client bob = this.Connect("bob");
            alice.Logon("pw");
            bob.Logon("pw");
            BlockingCollection<string> heard = new BlockingCollection<string>();
            bob.DynamicGroupOutter.BePulledIntoGroup += (group, operatorID) => heard.Add(group.ID + ":" + string.Join(",", group.Members) + ":" + operatorID);
            bob.DynamicGroupOutter.BroadcastReceived += (groupID, userID, type, content, tag) => heard.Add(groupID + ":" + userID + ":" + type + ":" + Encoding.UTF8.GetString(content) + ":" + tag);

            alice.DynamicGroupOutter.PullIntoGroup("g", new List<string> { "alice", "bob" });
            alice.DynamicGroupOutter.Broadcast("g", 7, Encoding.UTF8.GetBytes("all"), "b1");

            string notice;
            Assert.True(heard.TryTake(out notice, 5000));
            Assert.Equal("g:alice,bob:alice", notice);
            Assert.True(heard.TryTake(out notice, 5000));
            Assert.Equal("g:alice:7:all:b1", notice);
        }
    }
}
