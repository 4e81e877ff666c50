/*
 * Wraps an opaque byte array as a body. BodyTotalLength is the array length and ToStream copies
 * the array out whole. FromBytes copies everything from offset to the end of streamBuffer into a
 * new array.
 */
using System;
using Streaming;

namespace Protocol.Raw
{
    partial class RawBytesPacket : IStreamableBody
    {
        private byte[] mgrClientRequest;

        public RawBytesPacket(byte[] mgrClientRequest)
        {
            this.mgrClientRequest = mgrClientRequest;
        }

        public byte[] Payload
        {
            get
            {
                return this.mgrClientRequest;
            }
        }

        #region Body序列化
        public int BodyTotalLength 
        {
            get 
            {
                return mgrClientRequest.Length;
            }
        }

        public void ToStream(byte[] streamBuffer, int offset) 
        {
            System.Buffer.BlockCopy(mgrClientRequest, 0, streamBuffer, offset, mgrClientRequest.Length);
        }

        public static RawBytesPacket FromBytes(byte[] streamBuffer, int offset) 
        {
            // With no length argument, every byte after offset becomes part of the payload, and an
            // offset equal to the array length gives an empty payload.
            byte[] mgrClientrequest = new byte[streamBuffer.Length - offset];
            System.Buffer.BlockCopy(streamBuffer, offset, mgrClientrequest, 0, mgrClientrequest.Length);
            RawBytesPacket msg = new RawBytesPacket(mgrClientrequest);
            return msg;
        }
        #endregion
    }
}
