using System;
using System.Net;
using App.Protocol;
using Protocol.Framing;
using Protocol.Pairs;
using Protocol.Text;
using SelneVex.Engine.Udp.Reliable;
using Streaming;

namespace ReliableUdp
{
    /// <summary>
    /// A reliable UDP datagram: the 4-byte UdpPacketReader header (packet type, the sender's
    /// session ID, body length) followed by the body. The packet types are the ones
    /// ReliableUdpSessionManager dispatches on.
    /// </summary>
    internal class DataPacket
    {
        public const byte TypeConnect = 0;
        public const byte TypeAccept = 1;
        public const byte TypeData = 2;
        public const byte TypeFeedback = 4;
        public const byte TypeClose = 5;
        public const byte TypeHeartbeat = 6;
        public const byte TypeProbe = 7;

        /// <summary>
        /// Chosen once per process; a peer that sees another ID from the same endpoint knows the
        /// sender started over.
        /// </summary>
        public static readonly byte LocalSessionID = (byte)new Random().Next(1, 256);

        private byte packetType;
        private IStreamableBody body;

        public DataPacket(byte packetType, IStreamableBody body)
        {
            this.packetType = packetType;
            this.body = body;
        }

        public static DataPacket CreateConnect(string identity, IPEndPoint destEP)
        {
            return new DataPacket(TypeConnect, new UdpConnectRequest(identity, destEP.Address.ToString(), destEP.Port));
        }

        public static DataPacket CreateAccept(string identity)
        {
            return new DataPacket(TypeAccept, new UdpTextMessage(identity));
        }

        public static DataPacket CreateClose()
        {
            return new DataPacket(TypeClose, null);
        }

        public static DataPacket CreateData(ulong streamID, ESBasic.DataBuffer buffer, FragmentMode mode)
        {
            return new DataPacket(TypeData, new PacketLimits(streamID, buffer, mode));
        }

        public static DataPacket CreateFeedback(FeedbackVacancyBody body)
        {
            return new DataPacket(TypeFeedback, body);
        }

        public static DataPacket CreateHeartbeat()
        {
            return new DataPacket(TypeHeartbeat, null);
        }

        public static DataPacket CreateProbe(ushort bodySize)
        {
            return new DataPacket(TypeProbe, new UdpSegmentBody(bodySize));
        }

        public byte[] ToBytes()
        {
            int bodyLength = this.body == null ? 0 : this.body.BodyTotalLength;
            byte[] buffer = new byte[4 + bodyLength];
            new UdpPacketReader(this.packetType, LocalSessionID, (ushort)bodyLength).WriteTo(buffer);
            if (this.body != null)
            {
                this.body.ToStream(buffer, 4);
            }
            return buffer;
        }
    }
}
