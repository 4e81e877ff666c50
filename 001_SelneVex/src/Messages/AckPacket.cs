/*
 * Serializes an acknowledgement body as a 4-byte cache count, a 4-byte ID count and then each
 * 64-bit ID, all in BitConverter's machine byte order. ReadFrom parses that layout back.
 * BodyTotalLength gives exactly the size ToStream writes, so a caller can allocate the buffer
 * first. For example, three IDs need 3*8+4+4 = 32 bytes.
 */
using System;

namespace Messages
{
    /// <summary>
    /// Body that carries the receiver's cache count and the IDs to be sent again.
    /// </summary>
    internal class AckPacket : BaseMessage
    {
        private uint cacheCount;
        private ulong[] idArray = null;

        public AckPacket()
        {
        }

        public AckPacket(uint cacheCount, ulong[] idArray)
        {
            this.cacheCount = cacheCount;
            this.idArray = idArray;
        }

        public uint GetCacheCount()
        {
            return cacheCount;
        }

        public void SetCacheCount(uint value)
        {
            cacheCount = value;
        }

        public ulong[] GetIdArray()
        {
            return idArray;
        }

        public void SetIdArray(ulong[] value)
        {
            idArray = value;
        }

        /// <summary>
        /// Needs idArray to be set; after the parameterless constructor it stays null until
        /// SetIdArray is called.
        /// </summary>
        public int BodyTotalLength
        {
            get
            {
                return idArray.Length * 8 + 4 + 4;
            }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            byte[] countBytes = BitConverter.GetBytes(cacheCount);
            Buffer.BlockCopy(countBytes, 0, buffer, offset, 4);
            byte[] lengthBytes = BitConverter.GetBytes(idArray.Length);
            Buffer.BlockCopy(lengthBytes, 0, buffer, offset + 4, 4);
            for (int index = 0; index < idArray.Length; index++)
            {
                byte[] idBytes = BitConverter.GetBytes(idArray[index]);
                Buffer.BlockCopy(idBytes, 0, buffer, offset + 8 + 8 * index, 8);
            }
        }

        public static AckPacket ReadFrom(byte[] buffer, int offset)
        {
            uint count = BitConverter.ToUInt32(buffer, offset);
            int length = BitConverter.ToInt32(buffer, offset + 4);
            // Rejects a negative count, or one needing more ID bytes than remain after the 8-byte
            // prefix. For example, a 40-byte buffer at offset 0 leaves 32 bytes, so at most 4 IDs
            // are accepted.
            if (length < 0 || length > (buffer.Length - offset - 8) / 8)
            {
                throw new ArgumentOutOfRangeException("buffer");
            }
            ulong[] ids = new ulong[length];
            for (int index = 0; index < length; index++)
            {
                ids[index] = BitConverter.ToUInt64(buffer, offset + 8 + index * 8);
            }
            return new AckPacket(count, ids);
        }
    }
}
