using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CustomizeInfoServer;
using ESPlus.Advanced;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using LoginSessions;
using Messages;
using Messaging.Sending;
using SelneVex.Server.UserManagement;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's customize controller as RapidServerEngine wires it (LocalIdentity, the
    /// customize room, the user managers), fed with messages a client's LocalIdentity builds and
    /// that crossed the wire as bytes. What it sends goes to a recording sender.
    /// </summary>
    public class CustomizeControllerTests : IDisposable
    {
        private class RecordingSender : IMessageSender
        {
            public List<Message> Sent = new List<Message>();
            public Action<Message> OnSent;

            public bool SendMessage(bool post, Message message, ClientType? clientType, ActionTypeOnChannelIsBusy action)
            {
                lock (this.Sent)
                {
                    this.Sent.Add(message);
                }
                this.OnSent?.Invoke(message);
                return true;
            }

            public bool SendMessage(bool post, Message message, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, null, action);

            public bool SendToClient(bool post, Message message, ClientType clientType, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, clientType, action);

            public void SetIsConnected(bool connected)

            {

            }


            public bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag) => this.SendMessage(true, message, null, ActionTypeOnChannelIsBusy.Continue);
        }

        private class RecordingHandler : ICustomizeHandler
        {
            public List<(string, ClientType, int, byte[])> Informations = new List<(string, ClientType, int, byte[])>();

            public void HandleInformation(string sourceUserID, ClientType clientType, int informationType, byte[] info)
            {
                this.Informations.Add((sourceUserID, clientType, informationType, info));
            }

            public byte[] HandleQuery(string sourceUserID, ClientType clientType, int requestInfoType, byte[] requestInfo)
            {
                return Encoding.UTF8.GetBytes(sourceUserID + ":" + requestInfoType + ":" + Encoding.UTF8.GetString(requestInfo));
            }
        }

        private readonly CustomizeMessageTypeRoom room = new CustomizeMessageTypeRoom();
        private readonly RecordingSender sender = new RecordingSender();
        private readonly RecordingHandler handler = new RecordingHandler();
        private readonly LoginSessionManager sessions = new LoginSessionManager();
        private readonly LocalIdentity client = new LocalIdentity(ClientType.DotNET);
        private readonly CustomizeController controller = new CustomizeController();

        public CustomizeControllerTests()
        {
            this.room.Initialize();
            this.sessions.Initialize();
            UserSessions.UserManager users = new UserSessions.UserManager(this.sessions);
            UserManagement.Platform.PlatformUserManager platformUsers = new UserManagement.Platform.PlatformUserManager();
            platformUsers.AttachUserManager(users);
            this.sessions.AddDevice(new LoginDeviceData { UserID = "bob", LoginID = "b#bob", ClientType = ClientType.DotNET, Address = new IPEndPoint(IPAddress.Loopback, 1) });

            this.controller.MessageFactory = new LocalIdentity();
            this.controller.CustomizeHandler = this.handler;
            this.controller.MessageType = this.room;
            this.controller.MessageSender = this.sender;
            this.controller.UserManager = users;
            this.controller.MessageTimeout = 5;
            this.controller.PlatformUserManager = platformUsers;
            this.controller.Initialize(CustomizeInfoHandleMode.IocpDirectly, 1);
        }

        public void Dispose()
        {
            this.sessions.Dispose();
        }

        /// <summary>
        /// A message from alice's client, as the server reads it off the wire.
        /// </summary>
        private Message FromAlice<T>(int messageType, T contract, string receiverID = null) where T : class
        {
            Message message = receiverID == null
                ? this.client.CreateMessage<T>("a#alice", messageType, contract)
                : this.client.CreateMessage<T>("a#alice", messageType, contract, receiverID);
            Message received = Message.Parse(message.ToStream(), 0);
            Assert.True(this.controller.CanProcess(received.GetHeader().GetPriority()));
            return received;
        }

        [Fact]
        public void InformationToTheServerReachesTheHandler()
        {
            this.controller.ProcessMessage(this.FromAlice(this.room.InformationBySend, new BinaryInformationContract(3, new byte[] { 1, 2 })));

            (string source, ClientType clientType, int type, byte[] info) = Assert.Single(this.handler.Informations);
            Assert.Equal("alice", source);
            Assert.Equal(ClientType.DotNET, clientType);
            Assert.Equal(3, type);
            Assert.Equal(new byte[] { 1, 2 }, info);
            Assert.Empty(this.sender.Sent);
        }

        [Fact]
        public void QueryIsAnsweredWithTheHandlersResponse()
        {
            Message request = this.FromAlice(this.room.Request, new BinaryInformationContract(4, Encoding.UTF8.GetBytes("1+2")));
            this.controller.ProcessMessage(request);

            Message response = Assert.Single(this.sender.Sent);
            Assert.Equal(this.room.Response, response.GetHeader().GetPriority());
            Assert.Equal("alice", response.GetHeader().GetReceiverName());
            Assert.Equal(request.GetHeader().MessageID, response.GetHeader().MessageID);
            BinaryInformationContract answer = this.client.ReadMessage<BinaryInformationContract>(Message.Parse(response.ToStream(), 0));
            Assert.Equal("alice:4:1+2", Encoding.UTF8.GetString(answer.Content));
        }

        [Fact]
        public void BlobInFragmentsIsHandledOnceWhole()
        {
            byte[] blob = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            for (int i = 0; i < 3; i++)
            {
                byte[] fragment = blob.Skip(i * 1200).Take(1200).ToArray();
                this.controller.ProcessMessage(this.FromAlice(this.room.BlobInformation, new BlobFragmentContract(1, 9, i, fragment, i == 2)));
                Assert.Equal(i == 2 ? 1 : 0, this.handler.Informations.Count);
            }

            Assert.Equal(9, this.handler.Informations[0].Item3);
            Assert.Equal(blob, this.handler.Informations[0].Item4);
        }

        [Fact]
        public void InformationForAnotherUserIsForwardedToThatUser()
        {
            Message message = this.FromAlice(this.room.InformationBySend, new BinaryInformationContract(3, new byte[] { 5 }), "bob");
            this.controller.ProcessMessage(message);

            Assert.Empty(this.handler.Informations);
            Message forwarded = Assert.Single(this.sender.Sent);
            Assert.Equal("bob", forwarded.GetHeader().GetReceiverName());
            Assert.Equal("alice", forwarded.GetHeader().GetPayloadText());
        }

        [Fact]
        public void AnAckForAUserWhoIsOfflineIsDroppedQuietly()
        {
            Message ack = this.FromAlice<BinaryInformationContract>(this.room.Ack, null, "carol");
            Assert.Null(this.controller.ProcessMessage(ack));

            Assert.Empty(this.sender.Sent);
        }

        [Fact]
        public void ServerQueryToAClientReturnsItsResponse()
        {
            LocalIdentity bobClient = new LocalIdentity(ClientType.DotNET);
            this.sender.OnSent = request => Task.Run(() =>
            {
                Message wire = Message.Parse(request.ToStream(), 0);
                Messaging.Protocol.IClientMessage header = bobClient.EncryptPayload(wire.GetHeader());
                header.SetPriority(this.room.Response);
                BinaryInformationContract question = bobClient.ReadMessage<BinaryInformationContract>(wire);
                Message response = bobClient.CreateMessage<BinaryInformationContract>(header, new BinaryInformationContract(question.Content.Reverse().ToArray()));
                this.controller.ProcessMessage(Message.Parse(response.ToStream(), 0));
            });

            byte[] answer = this.controller.QueryLocalClient("bob", 6, new byte[] { 1, 2, 3 }, ClientType.DotNET);

            Assert.Equal(new byte[] { 3, 2, 1 }, answer);
        }
    }
}
