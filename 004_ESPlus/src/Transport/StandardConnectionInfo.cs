using System.IO;
using Handlers;
using Messages;

namespace Transport
{
    /// <summary>
    /// The client transport of the text channel: each message travels as one frame of the message
    /// handler's text contract, as the server's text transport (MessageSessions.ClientSession)
    /// reads and writes them. A frame that holds no message of the protocol ends the connection.
    /// </summary>
    internal class StandardConnectionInfo : ClientSettings
    {
        private readonly MessageHandler messageHandler = new MessageHandler();

        protected override Message ReadMessage(byte[] buffer, int count, out int consumed)
        {
            consumed = 0;
            string text = this.messageHandler.GetStrFromStream(buffer, 0, count);
            int endIndex = text.IndexOf(this.messageHandler.EndToken);
            if (endIndex < 0)
            {
                return null;
            }
            string frame = text.Substring(0, endIndex + this.messageHandler.EndToken.Length);
            Message message = this.messageHandler.ParseMessage(frame);
            if (message == null)
            {
                throw new InvalidDataException("A frame holding no message of the protocol was received.");
            }
            consumed = this.messageHandler.GetBytesFromStr(frame).Length;
            return message;
        }

        protected override byte[] ToFrame(Message message)
        {
            return this.messageHandler.ToFrame(message.ToStream());
        }
    }
}
