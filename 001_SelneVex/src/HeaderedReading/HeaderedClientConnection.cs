using System;
using System.Net.Sockets;

using SelneVex.Core;
using UserConnections;

namespace HeaderedReading
{
    /// <summary>
    /// A connection of the stream engine: each message's header is read into its buffer, which holds
    /// bufferSize bytes and never less than a header.
    /// </summary>
    internal class HeaderedClientConnection : ConnectionKey
    {
        private byte[] buffer;

        public HeaderedClientConnection(NetworkStream stream, UserAddress address, int headerLength, int bufferSize)
            : base(stream, address)
        {
            this.buffer = new byte[Math.Max(headerLength, bufferSize)];
        }

        public byte[] GetBuffer()
        {
            return this.buffer;
        }
    }
}
