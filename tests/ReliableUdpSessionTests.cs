using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using ESBasic;
using ReliableUdp;
using ReliableUdpSessions;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using UdpTransport;
using Xunit;

public class ReliableUdpSessionTests
{
    // Relays nothing: the sessions must get by on the direct datagrams alone.
    private class NoRelay : IFeedbackSender
    {
        public void AddMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler) { }
        public void RemoveMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler) { }
        public void AddFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler) { }
        public void RemoveFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler) { }
        public void AddDisconnectedHandler(CbGeneric<IPEndPoint> handler) { }
        public void RemoveDisconnectedHandler(CbGeneric<IPEndPoint> handler) { }
        public void AddChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler) { }
        public void RemoveChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler) { }
        public void ForwardSend(string userID, AgileIPE address, string token) { }
        public void ForwardFeedbackToChannel(IPEndPoint remote, FeedbackVacancyBody body) { }
        public void ForwardAddress(string userID, ushort port) { }
        public void SendToPublicEndPoint(string userID) { }
    }

    // Loses the first data datagram (packet type 2) it is asked to send.
    private class LossyChannel : UdpSending.UdpSocket
    {
        private UdpChannel inner;
        private int dropped;
        public LossyChannel(UdpChannel inner) { this.inner = inner; }
        public void AddDataReceived(CbGeneric<IPEndPoint, byte[]> handler) { this.inner.AddDataReceived(handler); }
        public void RemoveDataReceived(CbGeneric<IPEndPoint, byte[]> handler) { this.inner.RemoveDataReceived(handler); }
        public void Initialize() { this.inner.Initialize(); }
        public void Send(byte[] data, IPEndPoint peer)
        {
            if (data[0] == 2 && Interlocked.Exchange(ref this.dropped, 1) == 0)
            {
                return;
            }
            this.inner.Send(data, peer);
        }
        public void Post(byte[] data, IPEndPoint peer) { this.Send(data, peer); }
        public void Dispose() { this.inner.Dispose(); }
    }

    [Fact]
    public void MessagesArriveInOrderWhenADatagramIsLost()
    {
        UdpChannel channelA = new UdpChannel(new IPEndPoint(IPAddress.Loopback, 0));
        UdpChannel channelB = new UdpChannel(new IPEndPoint(IPAddress.Loopback, 0));
        ReliableUdpSessionManager a = new ReliableUdpSessionManager(new LossyChannel(channelA), new NoRelay(), "a", new ESBasic.Loggers.EmptyAgileLogger(), 100, 5000, 30);
        ReliableUdpSessionManager b = new ReliableUdpSessionManager(channelB, new NoRelay(), "b", new ESBasic.Loggers.EmptyAgileLogger(), 100, 5000, 30);
        List<string> received = new List<string>();
        b.AddDataReceived((ep, data) => { lock (received) { received.Add(System.Text.Encoding.UTF8.GetString(data)); } });
        a.Initialize();
        b.Initialize();
        IPEndPoint epB = new IPEndPoint(IPAddress.Loopback, channelB.GetLocalPort());
        try
        {
            a.FlushPackets(epB);
            for (int i = 0; i < 100 && a.IsSessionLive(epB) == null; i++)
            {
                Thread.Sleep(20);
            }
            Assert.True(a.IsSessionLive(epB));

            for (int i = 0; i < 5; i++)
            {
                a.Send(System.Text.Encoding.UTF8.GetBytes("m" + i), epB);
            }
            for (int i = 0; i < 200 && received.Count < 5; i++)
            {
                Thread.Sleep(20);
            }

            lock (received)
            {
                Assert.Equal(new[] { "m0", "m1", "m2", "m3", "m4" }, received.ToArray());
            }
            // The receiver's feedback releases every packet on the sender's side.
            for (int i = 0; i < 100 && a.GetOutUdpSessionState(epB).UnconfirmedCount > 0; i++)
            {
                Thread.Sleep(20);
            }
            Assert.Equal(0, a.GetOutUdpSessionState(epB).UnconfirmedCount);
        }
        finally
        {
            a.Dispose();
            b.Dispose();
        }
    }
}
