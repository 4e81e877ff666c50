using System;
using System.Runtime.CompilerServices;



namespace Messaging.Binary
{
    internal partial class BinaryMessage : Serialization2.MessageBody
    {
        private byte[] bytes;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetData()
        {
            return this.bytes;
        }
        
        public int BodyTotalLength 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.bytes.Length;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(this.bytes, 0, buffer, offset, this.bytes.Length);
        }

        /// <summary>
        /// There is no length argument. Everything from offset to the end of the buffer becomes the
        /// body, so the buffer must end where the body ends. An offset equal to the buffer length
        /// gives an empty array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BinaryMessage Deserialize(byte[] buffer, int offset)
        {
            byte[] bytes = new byte[buffer.Length - offset];
            Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            BinaryMessage re = new BinaryMessage(bytes);
            return re;
        }
    }
}
