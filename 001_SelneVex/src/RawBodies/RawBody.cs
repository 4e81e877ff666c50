/*
 * Wraps an unstructured byte array as a message body. ToStream copies it unchanged, and ReadFrom
 * takes every byte from the offset to the end of the buffer, so a raw body can only be the last
 * part of a packet.
 */
using System;

namespace RawBodies
{
    /// <summary>
    /// Body that carries plain bytes.
    /// </summary>
    internal class RawBody : BaseMessage
    {
        private byte[] data;

        public RawBody(byte[] _data)
        {
            data = _data;
        }

        public byte[] GetData()
        {
            return data;
        }

        public int BodyTotalLength
        {
            get
            {
                return data.Length;
            }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
        }

        public static RawBody ReadFrom(byte[] buffer, int offset)
        {
            byte[] bytes = new byte[buffer.Length - offset];
            Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            return new RawBody(bytes);
        }
    }
}
