using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using DynamicGroupControllers;
using ESPlus.Application.DynamicGroup;
using LoginSessions;
using Messages;
using Messaging.Sending;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's dynamic-group controller as RapidServerEngine wires it (LocalIdentity, the
    /// dynamic-group room, the user managers on a login-session manager), fed with messages a
    /// client's LocalIdentity builds. What it sends is recorded as the bytes that would go out.
    /// </summary>
    public class DynamicGroupControllerTests : IDisposable
    {
        private class RecordingSender : IMessageSender
        {
            public List<Message> Sent = new List<Message>();

            public bool SendMessage(bool post, Message message, ClientType? clientType, ActionTypeOnChannelIsBusy action)
            {
                lock (this.Sent)
                {
                    this.Sent.Add(Message.Parse(message.ToStream(), 0));
                }
                return true;
            }

            public bool SendMessage(bool post, Message message, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, null, action);

            public bool SendToClient(bool post, Message message, ClientType clientType, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, clientType, action);

            public bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag) => this.SendMessage(true, message, null, ActionTypeOnChannelIsBusy.Continue);

            public void SetIsConnected(bool connected)
            {
            }

            /// <summary>
            /// The messages of this type sent so far, waiting up to 5 s until there are count of them.
            /// </summary>
            public List<Message> Of(int messageType, int count)
            {
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (true)
                {
                    List<Message> found;
                    lock (this.Sent)
                    {
                        found = this.Sent.Where(m => m.GetHeader().GetPriority() == messageType).ToList();
                    }
                    if (found.Count >= count || DateTime.Now > deadline)
                    {
                        return found;
                    }
                    Thread.Sleep(20);
                }
            }
        }

        private readonly DynamicGroupMessageTypeRoom room = new DynamicGroupMessageTypeRoom();
        private readonly RecordingSender sender = new RecordingSender();
        private readonly LoginSessionManager sessions = new LoginSessionManager();
        private readonly LocalIdentity client = new LocalIdentity(ClientType.DotNET);
        private readonly DynamicGroupController controller = new DynamicGroupController();

        public DynamicGroupControllerTests()
        {
            this.room.Initialize();
            this.sessions.Initialize();
            UserSessions.UserManager users = new UserSessions.UserManager(this.sessions);
            UserManagement.Platform.PlatformUserManager platformUsers = new UserManagement.Platform.PlatformUserManager();
            platformUsers.AttachUserManager(users);
            int port = 1;
            foreach (string user in new[] { "alice", "bob", "carol", "dave" })
            {
                this.sessions.AddDevice(new LoginDeviceData { UserID = user, LoginID = user, ClientType = ClientType.DotNET, Address = new IPEndPoint(IPAddress.Loopback, port++) });
            }

            this.controller.SetMessageTypeRoom(this.room);
            this.controller.SetContractFactory(new LocalIdentity());
            this.controller.SetChannel(this.sender);
            this.controller.SetUserManager(users);
            this.controller.SetPlatformUserManager(platformUsers);
            this.controller.SetMemberFilter(null);
            this.controller.SubscribeUserEvents();
        }

        public void Dispose()
        {
            this.sessions.Dispose();
        }

        private Message From<T>(string userID, int messageType, T contract) where T : class
        {
            Message message = Message.Parse(this.client.CreateMessage<T>(userID, messageType, contract).ToStream(), 0);
            Assert.True(this.controller.CanProcess(messageType));
            return message;
        }

        private T Read<T>(Message message) where T : class, new()
        {
            return this.client.ReadMessage<T>(Message.Parse(message.ToStream(), 0));
        }

        [Fact]
        public void JoiningAGroupIsAnsweredAndTheMembersHearOfIt()
        {
            List<string> created = new List<string>();
            this.controller.GroupCreated += created.Add;

            this.controller.ProcessMessage(this.From("bob", this.room.JoinGroup, new GroupContract("g1")));
            Message reply = this.controller.ProcessMessage(this.From("alice", this.room.JoinGroup, new GroupContract("g1")));

            Assert.Equal("alice", reply.GetHeader().GetReceiverName());
            GroupInfo info = this.Read<GroupInfo>(reply);
            Assert.Equal("g1", info.ID);
            Assert.Equal(new[] { "alice", "bob" }, info.Members);
            Message notice = Assert.Single(this.sender.Of(this.room.SomeoneJoinGroupNotify, 2), m => this.Read<GroupNotifyContract>(m).UserID == "alice");
            Assert.Equal("bob", notice.GetHeader().GetReceiverName());
            Assert.Equal(new[] { "alice", "bob" }, this.sender.Of(this.room.SelfJoinGroupNotify, 2).Select(m => m.GetHeader().GetReceiverName()).OrderBy(n => n));
            Assert.Equal(new[] { "g1" }, created);
        }

        [Fact]
        public void BroadcastReachesTheOtherMembersOnly()
        {
            this.controller.PullIntoGroup("g1", new List<string> { "alice", "bob" });
            List<string> received = new List<string>();
            this.controller.BroadcastReceived += (source, groupID, type, content, tag) => received.Add(source + ":" + groupID + ":" + type);
            this.sender.Sent.Clear();

            this.controller.ProcessMessage(this.From("alice", this.room.Broadcast, new BroadcastContract2("g1", 7, new byte[] { 1, 2 }, "t")));

            List<Message> sent = this.sender.Of(this.room.Broadcast, 2);
            Assert.Equal(new[] { "alice", "bob" }, sent.Select(m => m.GetHeader().GetReceiverName()).OrderBy(n => n));
            Message toBob = sent.Single(m => m.GetHeader().GetReceiverName() == "bob");
            Assert.Equal("alice", toBob.GetHeader().GetPayloadText());
            Assert.Equal(new byte[] { 1, 2 }, this.Read<BroadcastContract2>(toBob).Content);
            Assert.Equal(new[] { "alice:g1:7" }, received);
        }

        [Fact]
        public void AnInvitationNamesItsSenderAsOperatorNotTheContractsClaim()
        {
            this.controller.PullIntoGroup("g1", new List<string> { "alice" });

            this.controller.ProcessMessage(this.From("alice", this.room.InviteJoinGroup, new RecruitOrFireContract("g1", new List<string> { "bob" }, "dave")));

            Message invitation = Assert.Single(this.sender.Of(this.room.InvitedJoinGroupNotify, 1));
            Assert.Equal("bob", invitation.GetHeader().GetReceiverName());
            Assert.Equal("alice", this.Read<GroupNotifyContract2>(invitation).UserID);
        }

        [Fact]
        public void MemberGoingOfflineQuitsOnlyQuitOnOfflineGroups()
        {
            this.controller.PullIntoGroup("g1", new List<string> { "alice", "carol" });
            this.controller.PullIntoGroup("g2", new List<string> { "bob", "carol" });
            this.controller.PullIntoGroup("g3", new List<string> { "carol" });
            this.controller.SetGroupActionType("g2", false);
            List<string> events = new List<string>();
            this.controller.SomeoneQuitGroup += (groupID, userID) => events.Add(userID + " quit " + groupID);
            this.controller.GroupDestroyed += groupID => events.Add(groupID + " destroyed");
            this.sender.Sent.Clear();

            this.sessions.RemoveDevice("carol", DisconnectedType.NetworkInterrupted);

            Assert.Equal(new[] { "g2" }, this.controller.GetUserGroups("carol"));
            Assert.Equal(new[] { "alice" }, this.controller.GetGroup("g1").Members);
            Message quit = Assert.Single(this.sender.Of(this.room.SomeoneQuitGroupNotify, 1));
            Assert.Equal("alice", quit.GetHeader().GetReceiverName());
            GroupNotifyContract contract = this.Read<GroupNotifyContract>(quit);
            Assert.Equal("g1", contract.GroupID);
            Assert.Equal("carol", contract.UserID);
            Assert.Equal(new[] { "alice", "bob" }, this.sender.Of(this.room.GroupmateOfflineNotify, 2).Select(m => m.GetHeader().GetReceiverName()).OrderBy(n => n));
            Assert.Equal(new[] { "carol quit g1", "carol quit g3", "g3 destroyed" }, events.OrderBy(e => e));
        }
    }
}
