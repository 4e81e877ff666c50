using System;
using System.Text;
using ESBasic;
using Serialization2;
using System.Runtime.CompilerServices;
using Messaging.Errors;

namespace Messaging.Framing
{
    internal partial class NakPacket : MessageBody
    {
        /// <summary>
        /// Header layout: 8-byte frame id, 1 kind byte, then 3 bytes that are not written. The
        /// payload starts at byte 12, so a 20-byte payload gives a 32-byte body.
        /// </summary>
        public static int HeaderLength = 12;
        private ulong sign;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ulong GetFrameId()
        {
            return this.sign;
        }
        
        private PacketType.FragmentKind feeType;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PacketType.FragmentKind GetKind()
        {
            return this.feeType;
        }
        
        private DataBuffer realMessage;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataBuffer GetPayload()
        {
            return this.realMessage;
        }
        
        public int BodyTotalLength 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int len = this.realMessage.Length + HeaderLength; 
                return len;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            byte[] signByte = BitConverter.GetBytes(this.sign);             
            Buffer.BlockCopy(signByte, 0, buffer, offset, 8);
            // Only one byte is stored, so FragmentKind values above 255 lose their high bits.
            buffer[offset + 8] = (byte)this.feeType;
            Buffer.BlockCopy(this.realMessage.Data, this.realMessage.Offset, buffer, offset + HeaderLength, this.realMessage.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NakPacket Deserialize(byte[] buffer, int offset ,int bodyLength)
        {
            // The body must at least cover the 12-byte header and must fit inside the buffer after
            // offset.
            if (buffer == null || offset < 0 || bodyLength < HeaderLength || bodyLength > buffer.Length - offset)
            {
                throw new ProtocolViolationException("Invalid body length.");
            }
            ulong sign = BitConverter.ToUInt64(buffer, offset);
            PacketType.FragmentKind feeType = (PacketType.FragmentKind)buffer[offset + 8];
            // The payload is the remaining bodyLength - 12 bytes. A body of exactly 12 bytes gives
            // an empty payload.
            DataBuffer realMessage = new DataBuffer(buffer, offset + HeaderLength, bodyLength- HeaderLength);
            NakPacket re = new NakPacket(sign, realMessage, feeType);
            return re;
        }
    }
}
