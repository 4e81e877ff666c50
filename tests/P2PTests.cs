using System.Net;
using System.Net.Sockets;
using App.Connection;
using Messages;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    public class P2PTests
    {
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
