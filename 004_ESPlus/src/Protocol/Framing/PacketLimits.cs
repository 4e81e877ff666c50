/*
 * Wraps a body buffer with an 8-byte session id and a one-byte kind into a frame whose header is
 * HeaderLength (12) bytes, and parses such a frame back. ToStream writes the session at offset,
 * the kind at offset+8 and the body from offset+12, so the caller must supply at least
 * BodyTotalLength bytes past offset. FromBytes builds the Body as a DataBuffer over the same
 * streamBuffer, starting at offset+12 with length-12 bytes.
 */
using System.Runtime.CompilerServices;
using Protocol.Faults;
using Streaming;

namespace Protocol.Framing
{
    /// <summary>
    /// 通用的一个Message
    /// </summary>
    partial class PacketLimits : IStreamableBody
    {
        /// <summary>
        /// Public and static, so a change here alters BodyTotalLength for every instance, while
        /// ToStream and FromBytes use the literal 12 independently of this field.
        /// </summary>
        public static int HeaderLength = 12;//有header部分的字节数。
        private ulong session = 0;
        private FragmentMode messageType;
        private ESBasic.DataBuffer body = null;//Body部分

        public PacketLimits(ulong session, ESBasic.DataBuffer body, FragmentMode messageType)
        {
            this.session = session;
            this.body = body;
            this.messageType = messageType;
        }
        

        #region Body序列化
        public int BodyTotalLength 
        {
            get 
            {
                return body.Length + HeaderLength;
            }
        }

        public ulong Session 
        {
            get 
            {
                return this.session;
            }
        }

        public FragmentMode Kind 
        {
            get 
            {
                return this.messageType;
            }
        }

        public ESBasic.DataBuffer Body 
        {
            get 
            {
                return this.body;
            }
        }

        public void ToStream(byte[] streamBuffer, int offset) 
        {
            byte[] sessionBytes = System.BitConverter.GetBytes(this.session);
            // BitConverter uses the machine's byte order, so both ends must share endianness for
            // the session to read back correctly.
            System.Buffer.BlockCopy(sessionBytes, 0, streamBuffer, offset, 8);
            // The kind takes the single byte at offset+8, and bytes 9 to 11 of the header are not
            // written here.
            streamBuffer[offset + 8] = (byte)this.messageType;

            //body部分
            System.Buffer.BlockCopy(body.Data, body.Offset, streamBuffer, offset + 12, body.Length);
        }

        public static PacketLimits FromBytes(byte[] streamBuffer, int offset, int length) 
        {
            // Rejects frames shorter than the 12-byte header and spans that run past the array;
            // e.g. length 20 at offset 10 needs an array of at least 30 bytes.
            if (length < 12 || offset < 0 || offset > streamBuffer.Length - length)
            {
                throw new ProtocolException("Invalid message length.");
            }
            ulong session = System.BitConverter.ToUInt64(streamBuffer, offset);
            FragmentMode messageType = (FragmentMode)streamBuffer[offset + 8];

            // A frame of exactly 12 bytes yields an empty body of length 0.
            ESBasic.DataBuffer body = new ESBasic.DataBuffer(streamBuffer, offset + 12, length - 12);
            PacketLimits msg = new PacketLimits(session, body, messageType);
            return msg;
        }
        #endregion
    }
}
