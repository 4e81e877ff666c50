/*
 * Chooses a parser by connection mode and turns raw datagrams into parse results. In DataPacket
 * mode the factory builds a MessageParsing2 parser over the receiver as a Connection. In any other
 * mode it builds a MessageParsing3 parser over the receiver as an ITextEncoder. Both get the size
 * limit and the key.
 */
using System.Net;
using SelneVex.Core;
using Cloning;
using DatagramRouting;
using KLbtCfyDg5HH7MEgqwX;
using lYjoMFyKRtuwUlETYAD;
using MessageCodec;
using PacketMessages;
using ParseModel;
using tMYyWsym29qo7MlFSyv;
using UserStateManagement;

namespace MessageFactories
{
	internal static class MessageFactory
	{
        public static ParserBase CreateMessage(ConnectionMode connType, ConnectionInfo receiver, int noFFSizeOfPacket, string commuKey)
		{
			bool isDataPacket = connType == ConnectionMode.DataPacket;
			ParserBase parser;
            if (isDataPacket)
			{
				// The cast through object compiles for any type; at runtime receiver must really
				// be a Connection, or an InvalidCastException is thrown.
				parser = new MessageParsing2.MessageParser((Connection)(object)receiver, noFFSizeOfPacket, commuKey);
			}
			else
			{
				parser = new MessageParsing3.MessageParser((ITextEncoder)receiver, noFFSizeOfPacket, commuKey);
			}
			return parser;
		}
	}
}
namespace MessageParsing3
{
    internal class MessageParser : ParserBase
    {
        private ITextEncoder textEncoder;
        private int maxMessageSize;
        private string commuKey;

        public ParseResult ParseMessage(IPEndPoint ipEP, byte[] bytes)
        {
            ParseResult r;
            if (bytes == null)
            {
                r = null;
                return r;
            }
            // The limit is inclusive and is checked before decoding: with maxMessageSize 1024,
            // 1024 bytes pass and 1025 give MessageSizeOverflow.
            if (bytes.Length > maxMessageSize)
            {
                r = new ParseResult(ipEP, MessageInvalidType.MessageSizeOverflow);
                return r;
            }
            string text = textEncoder.GiDKE26IVn(bytes, 0, bytes.Length);
            // The token check comes before the header lookup, so text failing HasUserState reports
            // InvalidToken even if a header could be found.
            if (!textEncoder.HasUserState(text))
            {
                r = new ParseResult(ipEP, MessageInvalidType.InvalidToken);
                return r;
            }
            IMessageHeader header = textEncoder.FindUserState(text);
            if (header == null)
            {
                r = new ParseResult(ipEP, MessageInvalidType.InvalidHeader);
                return r;
            }
            Envelope envelope = new Envelope(header, text, ipEP);
            r = new ParseResult(ipEP, envelope);
            return r;
        }
    }
}
