/*
 * Reads and writes a four-byte packet header made of a type byte, a flags byte and a 16-bit
 * payload length. Parse checks a received buffer and builds the header from it, and WriteTo puts
 * the same fields back into a buffer's first four bytes.
 */
using System;

namespace App.Protocol
{
    internal partial class UdpPacketReader
    {
        private byte type;

        private byte flags;

        private ushort length;

        public UdpPacketReader(byte type, byte flags, ushort length)
        {
            this.type = type;
            this.flags = flags;
            this.length = length;
        }

        public byte Type()
        {
            return this.type;
        }

        public void SetType(byte value)
        {
            this.type = value;
        }

        public byte Flags()
        {
            return this.flags;
        }

        public void SetFlags(byte value)
        {
            this.flags = value;
        }

        public ushort Length()
        {
            return this.length;
        }

        public void SetLength(ushort value)
        {
            this.length = value;
        }

        public static UdpPacketReader Parse(byte[] buffer)
        {
            // Too short to hold a header, so it returns null. A null buffer throws here instead.
            if (buffer.Length < 4)
            {
                return null;
            }

            byte type = buffer[0];
            byte flags = buffer[1];
            // The length uses the host byte order through BitConverter, the same conversion
            // WriteTo uses.
            ushort length = BitConverter.ToUInt16(buffer, 2);
            // Rejects a header whose declared payload runs past the buffer. For example, a 10-byte
            // buffer allows a length of up to 6. The sum is an int, so a length of 65535 cannot
            // wrap.
            if (length + 4 > buffer.Length)
            {
                return null;
            }

            return new UdpPacketReader(type, flags, length);
        }

        /// <summary>
        /// The buffer must hold at least four bytes. Bytes after the header are left untouched.
        /// </summary>
        public void WriteTo(byte[] buffer)
        {
            byte[] bytes = BitConverter.GetBytes(this.length);
            buffer[0] = this.type;
            buffer[1] = this.flags;
            buffer[2] = bytes[0];
            buffer[3] = bytes[1];
        }
    }
}
