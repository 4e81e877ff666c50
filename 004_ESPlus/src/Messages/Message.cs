global using ServerMessage = Messages.Message;
global using OutObjectMessage = Messages.Message;
global using ProtocolMessage = Messages.Message;
global using NetworkMessage = Messages.Message;
global using MessageObject = Messages.Message;
global using MessageBody = Streaming.IStreamableBody;

using System;
using Messaging.Packets;
using Messaging.Protocol;
using SelneVex;

namespace Messages
{
    /// <summary>
    /// A message as it travels: the header, then the body the header's flags announce. The classes
    /// of the library name it ServerMessage, OutObjectMessage, ProtocolMessage, NetworkMessage and
    /// MessageObject too; those names stand for this class.
    /// </summary>
    internal class Message
    {
        private IClientMessage header;
        private byte[] body;
        private System.Net.IPEndPoint remoteEndPoint;

        public Message(IClientMessage header, byte[] body)
        {
            this.header = header;
            this.body = body ?? new byte[0];
            this.header.SetFlags(this.body.Length);
        }

        public IClientMessage GetHeader()
        {
            return this.header;
        }

        public byte[] GetBody()
        {
            return this.body;
        }

        /// <summary>
        /// The address of the connection a received message came from.
        /// </summary>
        public System.Net.IPEndPoint GetRemoteEndPoint()
        {
            return this.remoteEndPoint;
        }

        public void SetRemoteEndPoint(System.Net.IPEndPoint endPoint)
        {
            this.remoteEndPoint = endPoint;
        }

        /// <summary>
        /// The device the message came from, to which a reply goes back.
        /// </summary>
        public ClientType? GetSourceClientType()
        {
            return this.header.GetClientType();
        }

        public byte[] ToStream()
        {
            int headerLength = this.header.GetPacketLength();
            byte[] buffer = new byte[headerLength + this.body.Length];
            this.header.ToStream(buffer, 0);
            Buffer.BlockCopy(this.body, 0, buffer, headerLength, this.body.Length);
            return buffer;
        }

        /// <summary>
        /// Reads one whole message (header and body) from the start of the buffer, or null when the
        /// header can't be parsed.
        /// </summary>
        public static Message Parse(byte[] buffer, int offset)
        {
            MessagePacket header = MessagePacket.Parse(buffer, offset);
            if (header == null)
            {
                return null;
            }
            byte[] body = new byte[header.GetFlags()];
            Buffer.BlockCopy(buffer, offset + header.GetPacketLength(), body, 0, body.Length);
            return new Message(header, body);
        }
    }
}

namespace SelneVex
{
    /// <summary>
    /// The server's own ID: messages addressed to it are handled by the server, not relayed.
    /// </summary>
    internal static class NetServer
    {
        public static bool IsServerUser(string userID)
        {
            return userID == ResourceCipher.StringTable.Get(2232);
        }

        /// <summary>
        /// The server that keeps a group: groups are kept by the server the client is logged on to.
        /// </summary>
        public static string GetServerTokenFromGroupID(string groupID)
        {
            return ResourceCipher.StringTable.Get(2232);
        }
    }
}
