/*
 * File packages are wrapped into request messages and handed to a message sender. A base request
 * factory fills in default receivers and rolling sequence numbers, and a packet class writes
 * message headers to and reads them from fixed-length byte buffers. FileUploadHandler builds each
 * message through its ContractFactory and sends it straight away, and every SendRequest overload
 * in MessageSenderBase ends in the single abstract five-argument one. MessagePacket keeps its
 * name-field width and total length in static fields shared by all instances. ComputeLayout, when
 * used, must therefore run before packets are written or parsed, and writer and reader need the
 * same layout for the byte offsets to line up.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using SelneVex;
using ESPlus.FileTransceiver;
namespace FileTransfer.Client
{
    /// <summary>
    /// Keeps no queue: each package goes to the sender inside WritePackage, and GetPendingCount
    /// reports 0 in every case.
    /// </summary>
    internal class FileUploadHandler : FileHandling.TransferHandlerBase
    {
        private string currentUserID;
        private global::Messaging.Sending.IMessageSender messageSender;
        private Dispatch2.ContractFactory contractFactory;
        private int priority;

        /// <summary>
        /// Packages go out as messages of type priority, sent under currentUserID.
        /// </summary>
        public FileUploadHandler(string currentUserID, int priority, global::Messaging.Sending.IMessageSender messageSender, Dispatch2.ContractFactory contractFactory)
        {
            this.currentUserID = currentUserID;
            this.priority = priority;
            this.messageSender = messageSender;
            this.contractFactory = contractFactory;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WritePackage(string loginID, FilePackage package)
        {
            // ParseLoginID returns the receiver ID and passes back a client type through this out
            // parameter. The ID goes into the message and the client type is a separate
            // SendMessage argument.
            ClientType? clientType = null;
            string receiverID = MSideHelper.ParseLoginID(loginID, out clientType);
            // The four-argument SendRequest leaves the sequence number to the factory; in
            // MessageSenderBase that overload draws it from NextSequenceNumber.
            Messages.Message message = contractFactory.SendRequest<FilePackage>(currentUserID, priority, package, receiverID);
            // The channel-busy action is Continue, and WritePackage returns as soon as the message
            // is handed over.
            messageSender.SendMessage(false, message, clientType, ActionTypeOnChannelIsBusy.Continue);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPendingCount() => 0;
    }
}
namespace Messaging.Requests
{
    /// <summary>
    /// Provides the convenience request overloads on top of abstract members; subclasses supply
    /// message creation, encryption and the five-argument SendRequest.
    /// </summary>
    internal abstract class MessageSenderBase : Dispatch2.ContractFactory, Messaging.Abstractions.IRequestSender
    {
        /// <summary>
        /// Shared by all requests built through one instance; starts at 0, so the first number
        /// issued is 1.
        /// </summary>
        private int sequenceNumber;
        public abstract Channels.ChannelInfo CurrentState();
        public abstract TBody ReadMessage<TBody>(Messages.Message message) where TBody : class, new();
        public abstract Messages.Message CreateMessage<TBody>(Messaging.Protocol.IClientMessage request, TBody body) where TBody : class;
        public abstract Messages.Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID, int fragmentSize) where TBody : class;
        public abstract Messages.Message CreateMessage<TBody>(string sourceID, int messageType, TBody body, string receiverID) where TBody : class;
        public abstract Messages.Message CreateMessage<TBody>(string sourceID, int messageType, TBody body) where TBody : class;
        public abstract Messages.Message SendEmpty(string sourceID, int messageType);
        public abstract Messaging.Protocol.IClientMessage EncryptPayload(Messaging.Protocol.IClientMessage message);
        public abstract Messages.Message SendRequest<TContract>(string senderID, int priority, TContract contract, string receiverID, int sequence) where TContract : class;
        public abstract TMessage CreateMessage<TMessage>(Messages.Message message) where TMessage : class, new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int NextSequenceNumber()
        {
            // The wrap check runs before the atomic increment. Once int.MaxValue has been issued,
            // the next call resets to 0 and returns 1 instead of overflowing to int.MinValue.
            if (sequenceNumber == int.MaxValue)
            {
                sequenceNumber = 0;
            }
            return Interlocked.Increment(ref sequenceNumber);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messages.Message SendRequest(string senderID, int priority) => SendRequest<global::Routing.InviteRequestContract>(senderID, priority, (global::Routing.InviteRequestContract)null, ResourceCipher.StringTable.Get(2232), NextSequenceNumber());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messages.Message SendRequest<TContract>(string senderID, int priority, TContract contract) where TContract : class => SendRequest<TContract>(senderID, priority, contract, ResourceCipher.StringTable.Get(2232), NextSequenceNumber());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messages.Message SendRequest<TContract>(string senderID, int priority, TContract contract, string receiverID) where TContract : class => SendRequest<TContract>(senderID, priority, contract, receiverID, NextSequenceNumber());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messages.Message SendRequest<TContract>(Messaging.Protocol.IClientMessage message, TContract contract) where TContract : class => SendRequest<TContract>(message.GetSenderName(), message.GetPriority(), contract, message.GetReceiverName(), message.MessageID);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messaging.Protocol.IClientMessage CopyMessage(Messaging.Protocol.IClientMessage message)
        {
            // The copy's direction is reversed: its sender becomes the original receiver, and its
            // receiver becomes the original's GetPayloadText. On MessagePacket that is the
            // sender's derived user ID, not the raw sender name.
            Messaging.Protocol.IClientMessage copy = (Messaging.Protocol.IClientMessage)message.Clone();
            copy.SetSenderName(message.GetReceiverName());
            copy.SetReceiverName(message.GetPayloadText());
            return copy;
        }
    }
}
namespace Messaging.Packets
{
    [Serializable]
    internal partial class MessagePacket : Messaging.Core.MessageBase, Messaging.Protocol.IClientMessage, ICloneable
    {
        /// <summary>
        /// Bytes reserved for each name on the wire, not counting its length byte; set by the
        /// static constructor and ComputeLayout and shared by every packet.
        /// </summary>
        private static int nameFieldSize;
        /// <summary>
        /// Total serialized size: 12 header bytes plus two names of 1 + nameFieldSize bytes each,
        /// so 12 + 2 × 14 = 40 with the defaults.
        /// </summary>
        internal static int packetLength;
        internal static readonly byte ProtocolVersion;
        private byte messageType;
        private byte clientType;
        private string senderName;
        private string receiverName;
        /// <summary>
        /// A ushort, so it takes exactly two bytes in the stream.
        /// </summary>
        private ushort priority;
        private int sequenceNumber;
        /// <summary>
        /// Derived from senderName in SetSenderName and returned by GetPayloadText; ToStream does
        /// not write it, so a parsed packet recomputes it from the sender name.
        /// </summary>
        private string senderUserID;
        private int flags;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeLayout(byte nameLength)
        {
            // The addition wraps in byte arithmetic, so an input of 254 becomes 0 and hits the
            // exception below, while 255 becomes 1.
            nameLength += 2;
            if (nameLength < 1)
            {
                throw new Exception(ResourceCipher.StringTable.Get(5148));
            }
            // Covers the 12 fixed header bytes, one length byte per name and two name fields, and
            // is then rounded up to a multiple of 4. Input 11 gives 13 and size 40, already
            // aligned, which are the static-constructor defaults. Input 12 gives 14, size 42,
            // aligned 44 and nameFieldSize 15.
            int size = nameLength * 2 + 12 + 2;
            int alignedSize = size / 4 * 4;
            if (size % 4 > 0)
            {
                alignedSize += 4;
            }
            packetLength = alignedSize;
            // Alignment padding goes back into the name fields, so nameFieldSize can exceed the
            // adjusted length by one, and 14 + 2 × nameFieldSize always equals packetLength.
            nameFieldSize = (alignedSize - 12 - 2) / 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte GetMessageType() => messageType;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMessageType(byte value)
        {
            messageType = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ClientType GetClientType() => (ClientType)clientType;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetClientType(ClientType value)
        {
            // Stored as a single byte, so only the low 8 bits of the enum value survive.
            clientType = (byte)(int)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSenderName() => senderName;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSenderName(string value)
        {
            // senderUserID follows every change of the sender name: a server user keeps the name
            // unchanged, and any other name is reduced through MSideHelper.GetUserID.
            senderName = value;
            senderUserID = senderName;
            if (!NetServer.IsServerUser(senderName))
            {
                senderUserID = MSideHelper.GetUserID(senderName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetReceiverName() => receiverName;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReceiverName(string value)
        {
            receiverName = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPriority() => priority;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPriority(int value)
        {
            // Cast to ushort, so values outside 0–65535 wrap; for example, 65537 is stored as 1.
            priority = (ushort)value;
        }

        public int MessageID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return sequenceNumber;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSequenceNumber(int value)
        {
            sequenceNumber = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPayloadText() => senderUserID;
        /// <summary>
        /// Built from sender name, priority, flags, receiver and sequence number only; message type
        /// and client type are not passed to the constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Clone() => new MessagePacket(senderName, (int)priority, flags, receiverName, sequenceNumber);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetFlags() => flags;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFlags(int value)
        {
            flags = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPacketLength() => packetLength;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MessagePacket Parse(byte[] buffer, int offset)
        {
            // Any exception while reading, such as a buffer too short for the layout, is swallowed
            // and null is returned, so callers must check the result.
            try
            {
                MessagePacket packet = new MessagePacket();
                int index = offset;
                packet.SetMessageType(buffer[index]);
                index++;
                packet.SetClientType((ClientType)buffer[index]);
                index++;
                // Fields are read in the order ToStream writes them, in BitConverter's machine
                // byte order: type, client type, 2-byte priority, 4-byte sequence, 4-byte flags,
                // then each name as a length byte and a fixed nameFieldSize region.
                packet.SetPriority(BitConverter.ToUInt16(buffer, index));
                index += 2;
                packet.SetSequenceNumber(BitConverter.ToInt32(buffer, index));
                index += 4;
                packet.SetFlags(BitConverter.ToInt32(buffer, index));
                index += 4;
                byte senderLength = buffer[index];
                index++;
                packet.SetSenderName(Messaging.Text.EncodingProvider.GetInstance().GetString(buffer, index, senderLength));
                // Advances by the whole field, not the name length, so padding after a shorter
                // name is skipped and the receiver field is found at a fixed offset.
                index += nameFieldSize;
                byte receiverLength = buffer[index];
                index++;
                packet.SetReceiverName(Messaging.Text.EncodingProvider.GetInstance().GetString(buffer, index, receiverLength));
                index += nameFieldSize;
                return packet;
            }
            catch
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] ToStream()
        {
            // The new array starts zeroed, so any bytes after a shorter name stay as zero padding.
            byte[] buffer = new byte[GetPacketLength()];
            int index = 0;
            buffer[index] = messageType;
            index++;
            buffer[index] = clientType;
            index++;

            byte[] priorityBytes = BitConverter.GetBytes(priority);
            for (int i = 0; i < priorityBytes.Length; i++)
            {
                buffer[index + i] = priorityBytes[i];
            }
            index += 2;

            byte[] sequenceBytes = BitConverter.GetBytes(sequenceNumber);
            for (int i = 0; i < sequenceBytes.Length; i++)
            {
                buffer[index + i] = sequenceBytes[i];
            }
            index += 4;

            byte[] flagBytes = BitConverter.GetBytes(flags);
            for (int i = 0; i < flagBytes.Length; i++)
            {
                buffer[index + i] = flagBytes[i];
            }
            index += 4;

            byte[] senderBytes = Messaging.Text.EncodingProvider.GetInstance().GetBytes(senderName);
            // A name too long for its field throws rather than being cut off. The check counts
            // encoded bytes, not characters, so with the default 13-byte field a 14-byte sender
            // name fails.
            if (senderBytes.Length > nameFieldSize)
            {
                throw new Exception(string.Format(ResourceCipher.StringTable.Get(5214), (object)senderName));
            }
            buffer[index] = (byte)senderBytes.Length;
            index++;
            for (int i = 0; i < senderBytes.Length; i++)
            {
                buffer[index + i] = senderBytes[i];
            }
            index += nameFieldSize;

            byte[] receiverBytes = Messaging.Text.EncodingProvider.GetInstance().GetBytes(receiverName);
            if (receiverBytes.Length > nameFieldSize)
            {
                throw new Exception(string.Format(ResourceCipher.StringTable.Get(5298), (object)receiverName));
            }
            buffer[index] = (byte)receiverBytes.Length;
            index++;
            for (int i = 0; i < receiverBytes.Length; i++)
            {
                buffer[index + i] = receiverBytes[i];
            }
            index += nameFieldSize;

            return buffer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            // Serializes to a new array and then copies all packetLength bytes, so the target
            // needs that much room from offset or BlockCopy throws.
            byte[] array = ToStream();
            Buffer.BlockCopy(array, 0, buffer, offset, array.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
            => string.Format(ResourceCipher.StringTable.Get(5390), (object)priority, (object)senderName);

        static MessagePacket()
        {
            CoreRuntime.ClassInitializer.Initialize();
            // These defaults equal the layout ComputeLayout(11) would produce, so packets work
            // before ComputeLayout is ever called.
            nameFieldSize = 13;
            packetLength = 40;
            ProtocolVersion = 15;
        }
    }
}
