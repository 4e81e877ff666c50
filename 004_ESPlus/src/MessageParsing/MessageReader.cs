/*
 * Turns a received byte array into a ParseResult tied to the sender's endpoint, carrying either a
 * ParsedMessage or the reason the data was rejected.
 */
namespace MessageParsing
{
    using System.Net;

    internal class MessageReader : MessageParser
    {
        public ParseResult Parse(IPEndPoint remoteEndPoint, byte[] data)
        {
            if (data == null)
            {
                // Null input gives a null result, not a ParseResult, so callers must check for
                // null apart from the invalid-type results.
                return null;
            }

            // The size limit is checked before any decoding; a length equal to maxMessageSize
            // still passes.
            if (data.Length > this.maxMessageSize)
            {
                return new ParseResult(remoteEndPoint, SelneVex.Core.MessageInvalidType.MessageSizeOverflow);
            }

            string text = this.frameDecoder.Q7K6FJeWKL(data, 0, data.Length);
            // The text must pass this check before header parsing is tried; a null header from
            // CrIBPPZ6fn is reported as InvalidHeader.
            if (!this.frameDecoder.fbO6GCbmka(text))
            {
                return new ParseResult(remoteEndPoint, SelneVex.Core.MessageInvalidType.InvalidToken);
            }

            ParsedHeader header = this.frameDecoder.CrIBPPZ6fn(text);
            if (header == null)
            {
                return new ParseResult(remoteEndPoint, SelneVex.Core.MessageInvalidType.InvalidHeader);
            }

            ParsedMessage message = new ParsedMessage(header, text, remoteEndPoint);
            return new ParseResult(remoteEndPoint, message);
        }

        private FrameDecoder frameDecoder;
        private int maxMessageSize;
        private string tag;
    }
}
