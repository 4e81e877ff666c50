/*
 * Declares a packet: its header, source endpoint, payload length and serialized bytes.
 */
using System.Net;

namespace PacketMessages
{
    internal interface Message
    {
        IPEndPoint GetSourceEndPoint();
        MessageHeaders.MessageHeader Header { get; }
        int GetPayloadLength();
        byte[] ToStream();
    }
}
