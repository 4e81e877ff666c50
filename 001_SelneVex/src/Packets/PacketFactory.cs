/*
 * Pairs a gram header with a message body and serializes the pair into one byte array. Each static
 * Create method passes a fixed first header value, from 0 for CreateData up to 7 for
 * CreateControl, and builds the matching body. Every header carries the same sessionToken, drawn
 * once when the type is initialized.
 */
using System;

using EmptyMessages;
using GramProtocol;
using Messages;
using RawBodies;
using Timing;

namespace Packets
{
    /// <summary>
    /// A packet made of a header and a body; the static methods create each kind of packet.
    /// </summary>
    internal class PacketFactory
    {
        private static byte sessionToken;
        private GramHeader header;
        private BaseMessage body;

        public PacketFactory(GramHeader _header, BaseMessage _body)
        {
            header = _header;
            // A null body becomes an EmptyGram, so ToBytes can always ask the body for its length
            // and serialize it.
            body = _body ?? new EmptyGram();
        }

        static PacketFactory()
        {
            // Random.Next(1, 255) returns 1 through 254, so the token is never 0 or 255.
            sessionToken = (byte)new Random().Next(1, 255);
        }

        public GramHeader Header()
        {
            return header;
        }

        public BaseMessage Body()
        {
            return body;
        }

        public static PacketFactory CreateData(ulong gramId, byte[] buffer, int offset, int length, FragmentKind kind)
        {
            GramHeader gramHeader = new GramHeader(0, sessionToken);
            BinaryGram gram = new BinaryGram(gramId, buffer, offset, length, kind);
            return new PacketFactory(gramHeader, gram);
        }

        public static PacketFactory CreateRaw(byte[] data)
        {
            GramHeader gramHeader = new GramHeader(1, sessionToken);
            RawBody rawBody = new RawBody(data);
            return new PacketFactory(gramHeader, rawBody);
        }

        public static PacketFactory CreateAck(uint cacheCount, ulong[] idArray)
        {
            GramHeader gramHeader = new GramHeader(2, sessionToken);
            AckPacket ackPacket = new AckPacket(cacheCount, idArray);
            return new PacketFactory(gramHeader, ackPacket);
        }

        public static PacketFactory CreateHeartbeat()
        {
            GramHeader gramHeader = new GramHeader(3, sessionToken);
            TimestampMessage timestampMessage = new TimestampMessage(DateTime.Now);
            return new PacketFactory(gramHeader, timestampMessage);
        }

        public static PacketFactory CreateControl()
        {
            GramHeader gramHeader = new GramHeader(7, sessionToken);
            return new PacketFactory(gramHeader, null);
        }

        public static PacketFactory CreateStatus(DateTime time, uint resendCount, ulong maxIdReceived, uint recvCacheCount)
        {
            GramHeader gramHeader = new GramHeader(4, sessionToken);
            TimingPacket timingPacket = new TimingPacket(time, resendCount, maxIdReceived, recvCacheCount);
            return new PacketFactory(gramHeader, timingPacket);
        }

        public static PacketFactory CreateRequest(ushort mtu)
        {
            GramHeader gramHeader = new GramHeader(5, sessionToken);
            MtuProbePacket probePacket = new MtuProbePacket(mtu);
            return new PacketFactory(gramHeader, probePacket);
        }

        public static PacketFactory CreateReply(ushort mtu)
        {
            GramHeader gramHeader = new GramHeader(6, sessionToken);
            MtuAckPacket ackPacket = new MtuAckPacket(mtu);
            return new PacketFactory(gramHeader, ackPacket);
        }

        /// <summary>
        /// Allocates 4 header bytes plus the body length. The header writes itself at the start and
        /// the body from offset 4; for example, an ack with two IDs gives 4 + (2*8+8) = 28 bytes.
        /// The header's WriteTo must fill no more than those first 4 bytes for this layout to hold.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[4 + body.BodyTotalLength];
            header.WriteTo(bytes);
            body.ToStream(bytes, 4);
            return bytes;
        }
    }
}
