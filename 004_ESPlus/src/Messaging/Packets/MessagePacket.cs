using System;
using System.Runtime.CompilerServices;
using System.Text;
using SelneVex;

namespace Messaging.Packets
{
    /// <summary>
    /// Constructors and the user-ID views of the header; the layout and parsing are in the other
    /// part (FileTransfer/Client/FileUploadHandler.cs). Flags carry the length of the body that
    /// follows the header on the wire.
    /// </summary>
    internal partial class MessagePacket : SelneVex.Core.IMessageHeader
    {
        public MessagePacket()
        {
            this.messageType = ProtocolVersion;
        }

        public MessagePacket(string senderName, int priority, int flags, string receiverName, int sequenceNumber)
            : this()
        {
            this.SetSenderName(senderName);
            this.SetPriority(priority);
            this.flags = flags;
            this.receiverName = receiverName;
            this.sequenceNumber = sequenceNumber;
        }

        public static int HeaderLength
        {
            get { return packetLength; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetUserID() => this.GetPayloadText();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDestUserID() => NetServer.IsServerUser(this.receiverName) ? this.receiverName : MSideHelper.GetUserID(this.receiverName);
    }
}

namespace Messaging.Core
{
    /// <summary>
    /// Base of the wire headers.
    /// </summary>
    [Serializable]
    internal abstract class MessageBase
    {
    }
}

namespace Messaging.Text
{
    /// <summary>
    /// The text encoding of the names in a header.
    /// </summary>
    internal class EncodingProvider
    {
        private static readonly EncodingProvider instance = new EncodingProvider();

        public static EncodingProvider GetInstance()
        {
            return instance;
        }

        public string GetString(byte[] buffer, int index, int count)
        {
            return Encoding.UTF8.GetString(buffer, index, count);
        }

        public byte[] GetBytes(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? string.Empty);
        }
    }
}

namespace Messaging.Protocol
{
    /// <summary>
    /// The header of a message: priority is the message type, the sender and receiver names are
    /// login IDs, flags carry the body length.
    /// </summary>
    internal interface IClientMessage : ICloneable
    {
        byte GetMessageType();
        ClientType GetClientType();
        void SetClientType(ClientType value);
        string GetSenderName();
        void SetSenderName(string value);
        string GetReceiverName();
        void SetReceiverName(string value);
        int GetPriority();
        void SetPriority(int value);
        int MessageID { get; }
        void SetSequenceNumber(int value);
        string GetPayloadText();
        string GetUserID();
        string GetDestUserID();
        int GetFlags();
        void SetFlags(int value);
        int GetPacketLength();
        byte[] ToStream();
        void ToStream(byte[] buffer, int offset);
    }
}

namespace CoreRuntime
{
    /// <summary>
    /// Run by the static constructors of the header classes. The runtime data it would set up is
    /// not part of this tree; there is nothing to prepare.
    /// </summary>
    internal static class ClassInitializer
    {
        public static void Initialize()
        {
        }
    }
}
