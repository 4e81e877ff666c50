/*
 * Defines a fixed-size binary message header and converts it to and from bytes. The layout starts
 * with 12 bytes of fields: status, client type, a 16-bit message type, a 32-bit message ID and a
 * 32-bit body length. Two ID slots follow, each a length byte plus maxIdLength bytes of text.
 * HeaderSize and maxIdLength are static, so ComputeSizes changes the layout for every header in
 * the process and should run before any header is encoded or decoded. FromBytes and ToStream step
 * through the same offsets and must stay in step with each other.
 */
using System;
using System.Linq;
using System.Text;
using SelneVex;

namespace Messaging.Packets
{
    [Serializable]
    internal partial class HeaderBytes : PacketData.MessageHeader, MessageHeaders.MessageHeader, ICloneable
    {
        #region static method

        /// <summary>
        /// Width in bytes of each ID slot. The default of 11 matches a HeaderSize of 36, since 12 +
        /// 2 + 2 × 11 = 36.
        /// </summary>
        private static int maxIdLength;

        /// <summary>
        /// Total header bytes. The static constructor and ComputeSizes set it to 14 + 2 ×
        /// maxIdLength, which is a multiple of 4.
        /// </summary>
        internal static int HeaderSize;

        /// <summary>
        /// Fixed protocol identifier, handed to the transport through ClientContext.GetProtocolId.
        /// </summary>
        internal static readonly byte ProtocolId;

        static HeaderBytes()
        {
            maxIdLength = 11;
            HeaderSize = 36;
            ProtocolId = 0xf;
        }
        /// <summary>
        /// Recomputes the layout for IDs of up to idLength bytes. It rounds the header up to a
        /// multiple of 4 and widens the ID slots to fill the padding. Example: idLength 10 gives 20
        /// + 14 = 34, which is padded to 38 and truncated to 36, so maxIdLength becomes (36 − 14) /
        /// 2 = 11. idLength 12 gives 38, then 40, and maxIdLength 13.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public static void ComputeSizes(byte idLength)
        {
            // A length of zero is rejected with an exception.
            if (idLength < 1)
            {
                throw new Exception(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2934));
            }
            // Two ID slots, their two length bytes, and the 12 fixed bytes.
            int size = idLength * 2 + 12 + 2;
            if (size % 4 > 0)
            {
                // Adding a full 4 and then truncating to a multiple of 4 below rounds the size up
                // to the next multiple.
                size += 4;
            }
            int aligned = size / 4 * 4;

            HeaderSize = aligned;
            maxIdLength = (aligned - 12 - 2) / 2;

        }
        #endregion

        #region instance method

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public byte GetStatus()
        {
            return status;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public void SetStatus(byte value)
        {
            status = value;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public ClientType GetClientType()
        {
            // There is no range check: any stored byte is cast to ClientType, even one that
            // matches no named member.
            return (ClientType)clientType;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public void SetClientType(ClientType value)
        {
            clientType = (byte)value;
        }

        public string UserID { 
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get{ return userID;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set{ userID=value;}
        }        public string DestUserID { 
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get{ return destUserID;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set{ destUserID=value;}
        }        public int MessageType { 
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get{ return messageType;}
            // The int is narrowed to ushort, so only its low 16 bits are kept in the 2-byte field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set{ messageType=(ushort)value;}
        }        public int MessageID { 
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get{ return messageID;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set{ messageID=value;}
        }        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public object Clone()
        {
            // status is not a constructor argument, so it is copied after construction.
            HeaderBytes clone = new HeaderBytes(userID, messageType, bodyLength, destUserID, messageID);
            clone.status = status;
            return clone;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public int GetOffset()
        {
            // Returns the body length. ClientContext treats 0 as a message with no body.
            return bodyLength;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public void SetOffset(int value)
        {
            bodyLength = value;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public int GetLength()
        {
            // Returns the shared static size rather than a per-instance value, so every header
            // reports the current layout.
            return HeaderSize;
        }


        #endregion

        #region from or to byte[]

        /// <summary>
        /// Parses a header starting at offset. Instead of throwing, it returns null when the body
        /// length is negative, when an ID length byte exceeds maxIdLength, or when reading fails,
        /// such as with a buffer too short for the fields.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public static HeaderBytes FromBytes(byte[] buffer, int offset)
        {
            try
            {
                HeaderBytes header = new HeaderBytes();
                header.status = buffer[offset++];
                header.clientType = buffer[offset++];

                // Multi-byte fields go through BitConverter, so they are read in the machine's
                // byte order, the same order ToStream writes them in.
                header.messageType = BitConverter.ToUInt16(buffer, offset);
                offset += 2;
                header.messageID = BitConverter.ToInt32(buffer, offset);
                offset += 4;
                header.bodyLength = BitConverter.ToInt32(buffer, offset);
                offset += 4;
                if (header.bodyLength < 0)
                {
                    return null;
                }

                byte userIDLength = buffer[offset++];
                if (userIDLength > maxIdLength)
                {
                    return null;
                }
                header.userID = fTa921yVR9S0RXdb6Oi.TextCodecProvider.GetInstance().GetString(buffer, offset, userIDLength);
                // The offset moves past the whole slot, not just the bytes used. The next length
                // byte therefore sits at a fixed position whatever the ID length; with the default
                // width it is at offset 24.
                offset += maxIdLength;

                byte destUserIDLength = buffer[offset++];
                if (destUserIDLength > maxIdLength)
                {
                    return null;
                }
                header.destUserID = fTa921yVR9S0RXdb6Oi.TextCodecProvider.GetInstance().GetString(buffer, offset, destUserIDLength);
                offset += maxIdLength;
                return header;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region to sendbuffer

        /// <summary>
        /// Builds a new array of HeaderSize bytes. Unused bytes in each ID slot stay zero because a
        /// new array starts zeroed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public byte[] ToStream()
        {

            byte[] buffer = new byte[GetLength()];
            int index = 0;
            buffer[index++] = status;
            buffer[index++] = clientType;

            // GetBytes yields 2 bytes for the ushort and 4 for each int, matching the index steps
            // below.
            byte[] typeBytes = BitConverter.GetBytes(messageType);
            for (int i = 0; i < typeBytes.Length; i++)
            { buffer[index + i] = typeBytes[i]; }
            index += 2;
            byte[] idBytes = BitConverter.GetBytes(messageID);
            for (int i = 0; i < idBytes.Length; i++)
            { buffer[index + i] = idBytes[i]; }
            index += 4;
            byte[] lengthBytes = BitConverter.GetBytes(bodyLength);
            for (int i = 0; i < lengthBytes.Length; i++)
            { buffer[index + i] = lengthBytes[i]; }
            index += 4;

            byte[] userIDBytes = fTa921yVR9S0RXdb6Oi.TextCodecProvider.GetInstance().GetBytes(userID);
            // An ID whose encoded bytes exceed the slot width throws instead of being cut short.
            // The length byte written therefore never exceeds maxIdLength, and FromBytes accepts
            // it.
            if (userIDBytes.Length > maxIdLength)
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(3000), userID));
            }
            buffer[index++] = (byte)userIDBytes.Length;
            for (int i = 0; i < userIDBytes.Length; i++)
            {
                buffer[index + i] = userIDBytes[i];
            }
            // Skip to the end of the slot so the destination ID's length byte lands at a fixed
            // offset.
            index += maxIdLength;

            byte[] destUserIDBytes = fTa921yVR9S0RXdb6Oi.TextCodecProvider.GetInstance().GetBytes(destUserID);
            if (destUserIDBytes.Length > maxIdLength)
            {
                throw new Exception(string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(3082), destUserID));
            }
            buffer[index++] = (byte)destUserIDBytes.Length;
            for (int i = 0; i < destUserIDBytes.Length; i++)
            {
                buffer[index + i] = destUserIDBytes[i];
            }
            index += maxIdLength;


            return buffer;

        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public void ToStream(byte[] buffer, int offset)
        {
            // Encodes into a temporary array and copies it across. buffer must hold HeaderSize
            // bytes from offset, or Buffer.BlockCopy throws.
            byte[] data = ToStream();
            Buffer.BlockCopy(data, 0, buffer, offset, data.Length);

        }
        #endregion

        #region ToString
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public override string ToString()
        {
            // Formats the message type and user ID with a format string read from embedded text.
            return string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(3172), messageType, userID);
        }
        #endregion


        private byte status;
        private byte clientType;
        private string userID;
        private string destUserID;
        /// <summary>
        /// Kept as 16 bits to match its 2-byte field in the layout.
        /// </summary>
        private ushort messageType;
        private int messageID;
        /// <summary>
        /// Body length in bytes as written into the header, also exposed through GetOffset and
        /// SetOffset.
        /// </summary>
        private int bodyLength;
    }
}
