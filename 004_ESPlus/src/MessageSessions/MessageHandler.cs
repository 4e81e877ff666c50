using System;
using System.Text;
using Messages;
using Messaging.Packets;
using SecureSocketServer;
using SelneVex.Core;
using SelneVex.Engine.ContractStyle.Text;

namespace Handlers
{
    /// <summary>
    /// The contract of the text channel: a frame is one message of the binary framing (header and
    /// body), written in Base64 between StartToken and EndToken. A frame is read back with the
    /// binary transport's reader, so both channels hand the same messages to the session handler.
    /// </summary>
    internal class MessageHandler : SerializationBase.IRequestSender, ITextContractHelper
    {
        private readonly SslServer reader = new SslServer();

        public string StartToken
        {
            get { return "<"; }
        }

        public string EndToken
        {
            get { return ">"; }
        }

        public ITextContractHelper GetContract()
        {
            return this;
        }

        public bool IsRightFormatMessage(string message)
        {
            return message.StartsWith(this.StartToken) && message.EndsWith(this.EndToken);
        }

        public string GetStrFromStream(byte[] buffer, int offset, int count)
        {
            return Encoding.ASCII.GetString(buffer, offset, count);
        }

        public byte[] GetBytesFromStr(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// The frame that carries a message's bytes (Message.ToStream()).
        /// </summary>
        public byte[] ToFrame(byte[] data)
        {
            return this.GetBytesFromStr(this.StartToken + Convert.ToBase64String(data) + this.EndToken);
        }

        /// <summary>
        /// The message a frame holds, or null when the frame is not exactly one whole message of
        /// the protocol.
        /// </summary>
        public Message ParseMessage(string text)
        {
            if (!this.IsRightFormatMessage(text))
            {
                return null;
            }
            byte[] data;
            try
            {
                data = Convert.FromBase64String(text.Substring(this.StartToken.Length, text.Length - this.StartToken.Length - this.EndToken.Length));
            }
            catch (FormatException)
            {
                return null;
            }
            int consumed;
            Message message = this.reader.Read(data, data.Length, out consumed);
            if (message == null || consumed != data.Length || message.GetHeader().GetMessageType() != this.reader.GetExpectedMessageType())
            {
                return null;
            }
            return message;
        }

        public IMessageHeader ParseMessageHeader(string message)
        {
            return (MessagePacket)this.ParseMessage(message)?.GetHeader();
        }
    }
}
