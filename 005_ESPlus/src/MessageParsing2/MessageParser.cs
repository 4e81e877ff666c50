/*
 * Checks one received datagram in stages and turns it into a ParseResult. It checks size limits
 * first, then the header decoded by the connection, its token, and the declared body length
 * against the bytes present. Each failed check returns the endpoint and the matching invalid type
 * with no payload. Only a datagram that passes every check has its body copied out and wrapped in
 * a message.
 */
using System;
using System.Net;
namespace MessageParsing2
{
    class MessageParser : DatagramRouting.ParserBase
    {
        MessageCodec.Connection connection;
        int maxMessageSize = 0;
        string name;

        public ParseModel.ParseResult ParseMessage(System.Net.IPEndPoint endpoint, byte[] data)
        {
            if (data == null)
            {
                // A null array yields null rather than a ParseResult, so callers must handle both.
                return null;
            }
            if (data.Length > maxMessageSize)
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.MessageSizeOverflow };
            }
            if (data.Length < connection.GetHeaderSize())
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.DataLacked };
            }
            PacketData.MessageHeader header = connection.DecodePacket(data, 0);
            if (header == null)
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.InvalidHeader };
            }
            if (header.GetStatus() != connection.GetToken())
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.InvalidToken };
            }
            // Widened to long so a large offset added to the header size cannot wrap around; e.g.
            // a 16-byte header with offset 100 needs at least 116 bytes, and any bytes past that
            // are ignored.
            long totalLength = (long)connection.GetHeaderSize() + header.GetOffset();
            if (header.GetOffset() < 0)
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.InvalidHeader };
            }
            if (totalLength > data.Length)
            {
                return new ParseModel.ParseResult { Endpoint = endpoint, InvalidType = SelneVex.Core.MessageInvalidType.DataLacked };
            }
            byte[] body = null;
            // A zero-length body leaves body null instead of an empty array.
            if (header.GetOffset() > 0)
            {
                body = new byte[header.GetOffset()];
                System.Buffer.BlockCopy(data, connection.GetHeaderSize(), body, 0, header.GetOffset());
            }
            Xya7D5yHirJ1lFRM0EX.Message message = new Xya7D5yHirJ1lFRM0EX.Message(header, body, 0, endpoint);
            return new ParseModel.ParseResult { Endpoint = endpoint, Payload = message, InvalidType = SelneVex.Core.MessageInvalidType.Valid };
        }
    }
}
