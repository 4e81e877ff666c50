using System;

namespace GramProtocol
{
    /// <summary>
    /// MTU ack body: the largest probe body that arrived.
    /// </summary>
    internal class MtuAckPacket : BaseMessage
    {
        private ushort maxPduAccepted;

        public MtuAckPacket(ushort maxPduAccepted)
        {
            this.maxPduAccepted = maxPduAccepted;
        }

        public ushort GetMaxPduAccepted()
        {
            return this.maxPduAccepted;
        }

        public int BodyTotalLength
        {
            get { return 2; }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(this.maxPduAccepted), 0, buffer, offset, 2);
        }

        public static MtuAckPacket ReadFrom(byte[] buffer, int offset)
        {
            return new MtuAckPacket(BitConverter.ToUInt16(buffer, offset));
        }
    }
}
