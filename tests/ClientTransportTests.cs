using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ConnectionEvents;
using ESPlus.FileTransceiver;
using Messages;
using Responses;
using SelneVex;
using Sinks;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The client engine's transport and request channel, wired as the engine wires them, against
    /// the server's binary transport on loopback (handed its connections as its accept engine
    /// would, since its listener is behind the licence check).
    /// </summary>
    public class ClientTransportTests : IDisposable
    {
        private readonly PassThroughTlsHandler server = new PassThroughTlsHandler();
        private readonly ServerController serverController = new ServerController();
        private readonly BlockingCollection<IPEndPoint> clientEndPoints = new BlockingCollection<IPEndPoint>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly FallbackConnectionInfo client = new FallbackConnectionInfo();
        private readonly ResponseQueue responseQueue = new ResponseQueue(10, 5);
        private readonly ChannelSession channel;
        private readonly LocalIdentity alice = new LocalIdentity(ClientType.DotNET);

        /// <summary>
        /// Type 7 is echoed back; every message is recorded.
        /// </summary>
        private class ServerController : ControllerBase
        {
            public readonly BlockingCollection<Message> Received = new BlockingCollection<Message>();

            public bool CanProcess(int messageType) => true;

            public Message ProcessMessage(Message message)
            {
                this.Received.Add(message);
                if (message.GetHeader().GetPriority() != 7)
                {
                    return null;
                }
                return new Message(new LocalIdentity().EncryptPayload(message.GetHeader()), message.GetBody());
            }
        }

        /// <summary>
        /// The client's receive side: type 8 is answered, everything else is a response.
        /// </summary>
        private class ClientController : ControllerBase
        {
            private readonly ResponseQueue queue;

            public ClientController(ResponseQueue queue)
            {
                this.queue = queue;
            }

            public bool CanProcess(int messageType) => true;

            public Message ProcessMessage(Message message)
            {
                if (message.GetHeader().GetPriority() == 8)
                {
                    return new Message(new LocalIdentity(ClientType.DotNET).EncryptPayload(message.GetHeader()), message.GetBody());
                }
                this.queue.PushResponse(message);
                return null;
            }
        }

        public ClientTransportTests()
        {
            this.server.SetIdentity(new LocalIdentity());
            this.server.SetSessionHandler(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(new ControllerBase[] { this.serverController })), new ChannelHandler(), true));
            this.server.SomeOneConnected += endPoint => this.clientEndPoints.Add(endPoint);
            this.listener.Start();
            Wire.AcceptFor(this.server, this.listener);

            this.client.SetServerAddress(new AgileIPE("127.0.0.1", ((IPEndPoint)this.listener.LocalEndpoint).Port));
            this.client.SetLocalIdentity(this.alice);
            this.client.SetRoomConnector(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(new ControllerBase[] { new ClientController(this.responseQueue) })), new ChannelHandler(), false));
            this.responseQueue.Attach(this.client);
            this.channel = new ChannelSession(this.responseQueue, new P2PNetworking.MessageRouter(this.client, new ChannelHandler(), null));
        }

        public void Dispose()
        {
            this.client.Shutdown();
            this.listener.Stop();
            this.server.Dispose();
        }

        private Message Request(int messageType, string path)
        {
            return this.alice.CreateMessage<FoldTransferingNextFileInfo>("alice", messageType, new FoldTransferingNextFileInfo { RelativeFilePath = path, FileLength = 1 });
        }

        private string PathOf(Message message)
        {
            return new LocalIdentity().ReadMessage<FoldTransferingNextFileInfo>(message).RelativeFilePath;
        }

        [Fact]
        public void QueryGetsTheAnswerWithItsMessageID()
        {
            this.client.Initialize();
            Message first = this.Request(7, "a/first.txt");
            Message second = this.Request(7, "a/second.txt");
            Assert.True(this.channel.Send(first, true, ActionTypeOnChannelIsBusy.Continue));

            Message answer = this.channel.Query(second, null);

            Assert.Equal(second.GetHeader().MessageID, answer.GetHeader().MessageID);
            Assert.Equal("a/second.txt", this.PathOf(answer));
            Assert.Equal("a/first.txt", this.PathOf(this.responseQueue.PickupResponse(7, first.GetHeader().MessageID)));
        }

        [Fact]
        public void AMessageFromTheServerIsHandledAndItsReplyGoesBack()
        {
            this.client.Initialize();
            IPEndPoint endPoint = this.clientEndPoints.Take();
            Message push = new LocalIdentity().CreateMessage<FoldTransferingNextFileInfo>(ResourceCipher.StringTable.Get(2232), 8, new FoldTransferingNextFileInfo { RelativeFilePath = "pushed" }, "alice");

            Assert.True(this.server.SendMessage(endPoint, push));

            Message reply;
            Assert.True(this.serverController.Received.TryTake(out reply, 5000));
            Assert.Equal(8, reply.GetHeader().GetPriority());
            Assert.Equal("pushed", this.PathOf(reply));
        }

        [Fact]
        public void AWaitingQueryFailsAtOnceWhenTheConnectionIsLost()
        {
            ManualResetEventSlim interrupted = new ManualResetEventSlim();
            this.client.ConnectionInterrupted += () => interrupted.Set();
            this.client.Initialize();
            IPEndPoint endPoint = this.clientEndPoints.Take();
            new Thread(() =>
            {
                this.serverController.Received.Take();
                this.server.CloseConnection(endPoint, SelneVex.Server.DisconnectedType.NetworkInterrupted);
            }).Start();

            DateTime start = DateTime.Now;
            Assert.Throws<IOException>(() => this.channel.Query(this.Request(9, "unanswered"), null));

            Assert.True((DateTime.Now - start).TotalSeconds < 4);
            Assert.True(interrupted.Wait(1000));
            Assert.False(this.client.IsConnected());
            Assert.False(this.channel.Send(this.Request(7, "late"), false, ActionTypeOnChannelIsBusy.Continue));
        }

        [Fact]
        public void ALostConnectionIsRebuiltUntilItsLogonIsConfirmed()
        {
            int rebuilds = 0;
            bool rebuildStarted = false;
            ManualResetEventSlim confirmed = new ManualResetEventSlim();
            this.client.ConnectionRebuildStart += () => rebuildStarted = true;
            this.client.SetRebuildCompletedCallback(() =>
            {
                // The first rebuilt connection is left unconfirmed, so it is dropped and replaced.
                if (Interlocked.Increment(ref rebuilds) < 2)
                {
                    return;
                }
                if (this.PathOf(this.channel.Query(this.Request(7, "relogon"), null)) == "relogon")
                {
                    this.client.Activate();
                    confirmed.Set();
                }
            });
            this.client.Initialize();
            this.client.Activate();
            this.client.AutoReconnect = true;

            this.server.CloseConnection(this.clientEndPoints.Take(), SelneVex.Server.DisconnectedType.NetworkInterrupted);

            Assert.True(confirmed.Wait(10000));
            Assert.True(rebuildStarted);
            Assert.Equal(2, rebuilds);
            Assert.Equal("again", this.PathOf(this.channel.Query(this.Request(7, "again"), null)));
            Assert.Equal(1, this.server.ConnectionCount);
        }
    }
}
