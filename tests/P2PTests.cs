using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Connection;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Passive;
using ESPlus.Application.P2PSession;
using ESPlus.Rapid;
using Messages;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// Two clients' P2P stacks, joined as the client engine joins them (ClientHandlersTests.Client),
    /// logged on to the server engine started behind its checks.
    /// </summary>
    public class P2PTests : IDisposable
    {
        private RapidServerEngine server;
        private PassThroughTlsHandler transport;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<ClientHandlersTests.Client> clients = new List<ClientHandlersTests.Client>();

        /// <summary>
        /// The server engine behind its checks, with its P2P server on the next port.
        /// </summary>
        private int StartServer()
        {
            this.server = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
            this.server.UseAsP2PServer = true;
            this.listener.Start();
            int port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            this.transport = Wire.Start(this.server, port, new EmptyCustomizeHandler(), new EmptyBasicHandler());
            Wire.AcceptFor(this.transport, this.listener);
            return port;
        }

        /// <summary>
        /// A client logged on, its P2P side started and known to the server.
        /// </summary>
        private ClientHandlersTests.Client Connect(string loginID, int port)
        {
            ClientHandlersTests.Client client = new ClientHandlersTests.Client(loginID, port, true);
            this.clients.Add(client);
            client.Logon("pw");
            client.StartP2P(port + 1);
            Assert.True(Until(() => this.server.UserManager.GetUserData(loginID)?.GetDevice(MSideHelper.DefaultClientType)?.P2PAddress != null));
            return client;
        }

        private static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            foreach (ClientHandlersTests.Client client in this.clients)
            {
                client.Dispose();
            }
            this.listener.Stop();
            if (this.server != null)
            {
                this.server.Close();
            }
        }

        /// <summary>
        /// The inviting side opens the channel; then each side's message goes over it (ByP2PChannel
        /// never falls back to the server) to the other's customize handler.
        /// </summary>
        [Fact]
        public void AChannelOpensBothWaysAndCarriesMessagesToTheHandlers()
        {
            int port = this.StartServer();
            ClientHandlersTests.Client alice = this.Connect("alice", port);
            ClientHandlersTests.Client bob = this.Connect("bob", port);

            alice.P2P.P2PConnect("bob", MSideHelper.DefaultClientType);

            Assert.True(Until(() => alice.P2P.IsP2PChannelExist("bob") && bob.P2P.IsP2PChannelExist("alice")));
            Assert.True(alice.CustomizeOutter.Send("bob", 3, Encoding.UTF8.GetBytes("hi"), true, ActionTypeOnChannelIsBusy.Continue, ChannelMode.ByP2PChannel));
            Assert.True(bob.CustomizeOutter.Send("alice", 4, Encoding.UTF8.GetBytes("ho"), true, ActionTypeOnChannelIsBusy.Continue, ChannelMode.ByP2PChannel));
            string received;
            Assert.True(bob.Handler.Informations.TryTake(out received, 5000));
            Assert.Equal("alice:3:hi", received);
            Assert.True(alice.Handler.Informations.TryTake(out received, 5000));
            Assert.Equal("bob:4:ho", received);
        }

        [Fact]
        public void TheServerPassesAUdpInviteOnToItsTarget()
        {
            this.StartServer();
            LocalIdentity identity = new LocalIdentity(MSideHelper.DefaultClientType);
            P2PSessionMessageTypeRoom p2pRoom = new P2PSessionMessageTypeRoom();
            p2pRoom.Initialize();
            NetworkStream alice = Wire.LogOn(this.transport, "alice");
            NetworkStream bob = Wire.LogOn(this.transport, "bob");

            Wire.Write(alice, identity.CreateMessage<Routing.InviteRequestContract>("alice", p2pRoom.InviteUdpP2P, null, "bob"));

            Assert.Equal("alice", Wire.NextOfType(bob, p2pRoom.InviteUdpP2P).GetHeader().GetSenderName());
        }

        /// <summary>
        /// The P2P UDP channel host drops a message only for a busy peer with Discard; with no
        /// reliable session reporting the peer busy, Post sends the whole message as one datagram.
        /// </summary>
        [Fact]
        public void UdpChannelHostPostSendsWhenNoSessionReportsPeerBusy()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                peer.Client.ReceiveTimeout = 5000;
                DefaultBufferPool host = new DefaultBufferPool();
                host.Initialize(null);
                Message message = new LocalIdentity().SendEmpty("alice", 7);

                bool sent = host.Post((IPEndPoint)peer.Client.LocalEndPoint, message, ActionTypeOnChannelIsBusy.Discard);
                IPEndPoint from = null;
                byte[] data = peer.Receive(ref from);
                host.Dispose();

                Assert.True(sent);
                Assert.Equal(message.ToStream(), data);
            }
        }
    }
}
