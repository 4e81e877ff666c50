/*
 * Gathers the bytes read from a connection in a fixed-size buffer and splits off text messages
 * that end with the configured end token. A caller writes into GetBuffer starting at
 * GetFilledLength, at most GetFreeSpace bytes, then calls Advance. ReadUntilDelimiter then returns
 * one message or null. IsFull together with Clear lets a caller drop a buffer that filled up
 * without holding a complete message.
 */
using System;

using ESBasic;
using SelneVex.Core;
using UserConnections;

namespace DelimitedReading
{
    /// <summary>
    /// Collects received bytes and cuts text messages at the end token.
    /// </summary>
    internal sealed class DelimitedReceiver : ClientConnectionBase
    {
        private ReceiveSource source;
        private byte[] buffer;
        /// <summary>
        /// Count of valid bytes at the start of buffer. It stays between 0 and the buffer size only
        /// while callers never advance past GetFreeSpace.
        /// </summary>
        private int filledLength = 0;

        public DelimitedReceiver(ReceiveSource para, UserAddress address, CbGeneric<ConnectionKey, IMessage> pointer)
            : base(para.GetStream(), address, pointer)
        {
            source = para;
            buffer = new byte[source.GetBufferSize()];
        }

        public byte[] GetBuffer()
        {
            return buffer;
        }

        public int GetFilledLength()
        {
            return filledLength;
        }

        public int GetFreeSpace()
        {
            return source.GetBufferSize() - filledLength;
        }

        public void Advance(int count)
        {
            filledLength += count;
        }

        public string ReadUntilDelimiter()
        {
            string text = source.GetContractHelper().GetStrFromStream(GetBuffer(), 0, filledLength);
            // Text shorter than the start and end tokens combined cannot hold a message, so null
            // is returned without searching.
            if (text.Length < source.GetStartToken().Length + source.GetEndToken().Length)
            {
                return null;
            }

            int endIndex = text.IndexOf(source.GetEndToken());
            if (endIndex < 0)
            {
                return null;
            }

            string message = text.Substring(0, endIndex + source.GetEndToken().Length);
            int messageByteCount = source.GetContractHelper().GetBytesFromStr(message).Length;
            // Bytes left after the message move to the start of a new buffer. For example, 30
            // bytes filled with a 20-byte message leaves the last 10 bytes copied to index 0 and
            // filledLength at 10.
            if (filledLength != messageByteCount)
            {
                byte[] oldBuffer = GetBuffer();
                buffer = new byte[source.GetBufferSize()];
                Buffer.BlockCopy(oldBuffer, messageByteCount, buffer, 0, filledLength - messageByteCount);
            }
            filledLength -= messageByteCount;
            return message;
        }

        public bool IsFull()
        {
            return source.GetBufferSize() == filledLength;
        }

        public void Clear()
        {
            filledLength = 0;
        }
    }
}
