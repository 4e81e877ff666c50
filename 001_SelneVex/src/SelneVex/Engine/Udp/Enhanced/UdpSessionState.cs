using System;
using System.Net;

namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// A snapshot of a UdpSession: sending, receiving, the peer's last timing report, MTU and ping counts.
    /// </summary>
    internal class UdpSessionState
    {
        public UdpSessionState(byte sessionIdentity, IPEndPoint remoteEndPoint, DateTime createdTime, int windowSize, int queuedCount,
            uint receiveCacheCount, ulong resentCount, ulong lastSentId, ulong maxIdReceived, int roundTripMs, int ackIntervalMs,
            ulong peerMaxIdReceived, ulong peerResendCount, uint peerReceiveCacheCount, ushort mtu,
            ulong pingSentCount, ulong pingAckReceivedCount, ulong pingReceivedCount)
        {
            this.SessionIdentity = sessionIdentity;
            this.RemoteEndPoint = remoteEndPoint;
            this.CreatedTime = createdTime;
            this.WindowSize = windowSize;
            this.QueuedCount = queuedCount;
            this.ReceiveCacheCount = receiveCacheCount;
            this.ResentCount = resentCount;
            this.LastSentId = lastSentId;
            this.MaxIdReceived = maxIdReceived;
            this.RoundTripMs = roundTripMs;
            this.AckIntervalMs = ackIntervalMs;
            this.PeerMaxIdReceived = peerMaxIdReceived;
            this.PeerResendCount = peerResendCount;
            this.PeerReceiveCacheCount = peerReceiveCacheCount;
            this.MTU = mtu;
            this.PingSentCount = pingSentCount;
            this.PingAckReceivedCount = pingAckReceivedCount;
            this.PingReceivedCount = pingReceivedCount;
        }

        public byte SessionIdentity { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public DateTime CreatedTime { get; private set; }
        public int WindowSize { get; private set; }
        public int QueuedCount { get; private set; }
        public uint ReceiveCacheCount { get; private set; }
        public ulong ResentCount { get; private set; }
        public ulong LastSentId { get; private set; }
        public ulong MaxIdReceived { get; private set; }
        public int RoundTripMs { get; private set; }
        public int AckIntervalMs { get; private set; }
        public ulong PeerMaxIdReceived { get; private set; }
        public ulong PeerResendCount { get; private set; }
        public uint PeerReceiveCacheCount { get; private set; }
        public ushort MTU { get; private set; }
        public ulong PingSentCount { get; private set; }
        public ulong PingAckReceivedCount { get; private set; }
        public ulong PingReceivedCount { get; private set; }
    }
}
