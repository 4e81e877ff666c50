/*
 * Interface contracts for a message pipeline: an endpoint that sends or forwards a Message to an
 * IPEndPoint, a processor that encodes and decodes Messages, a parser that turns raw datagram
 * bytes from a remote endpoint into a ParseResult, and a codec that gets and sets client state and
 * options and processes Messages.
 */
using System;

namespace MessageEndpoint
{
    /// <summary>
    /// Joins the connection-target, server, disposable and UDP session-binding roles in one
    /// endpoint type.
    /// </summary>
    internal interface IMessageEndpoint : ChannelSessions.ConnectionTarget, ServerHosting.IServer, IDisposable, ReliableUdpBinding.ISessionBinding
    {
        void SendMessage(PacketMessages.Message message, System.Net.IPEndPoint remoteEndPoint);
        void ForwardMessage(PacketMessages.Message message, System.Net.IPEndPoint remoteEndPoint);
    }
}

namespace UnusedStateHolder
{
    class Bootstrap
    {
        internal static void InitializeTimeout()
        {
        }
    }
}

namespace PacketTransform
{
    interface IProcessor
    {
        PacketMessages.Message EncodePacket(PacketMessages.Message message);
        PacketMessages.Message DecodePacket(PacketMessages.Message message);
    }
}

namespace DatagramRouting
{
    interface ParserBase
    {
        ParseModel.ParseResult ParseMessage(System.Net.IPEndPoint remoteEndPoint, byte[] data);
    }
}

namespace PlatformAdapter
{
    interface MessageCodec
    {
        MessageRelaying.ChannelMessage GetClientState();
        void SetLogger(ESBasic.Loggers.IAgileLogger logger);
        PacketMessages.Message ProcessMessage(PacketMessages.Message message);
        void SetClientState(MessageRelaying.ChannelMessage channelMessage);
        void SetServiceOptions(HandlerRegistry.ConnectionEventArgs args);
    }
}
