/*
 * Builds outgoing messages from typed contracts and turns received bytes back into headers,
 * messages and typed results. CreateResult2 serializes a contract into a body and wraps it with a
 * HeaderBytes header. DecodePacket and EncodePacket parse a header from a buffer and attach the
 * body that follows it. CreateInstance then deserializes that body into the requested type, and
 * the header size comes from the static state of HeaderBytes.
 */
using System;
using System.Net;

namespace Messaging.Transport
{
    internal class ClientContext : App.Messaging.MessageRouter, MessageCodec.Connection, KLbtCfyDg5HH7MEgqwX.ConnectionInfo
    {
        #region base implement

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public override lYjoMFyKRtuwUlETYAD.ConnectionMode GetSessionState()
        {
            return lYjoMFyKRtuwUlETYAD.ConnectionMode.Default;
        }

        /// <summary>
        /// The body comes from the contract's own ToStream when it derives from
        /// BaseSerializeContract, and from CompactPropertySerializer otherwise. A null contract
        /// yields no body and a header body length of 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public override PacketMessages.Message CreateResult2<TContract>(string userID, int messageType, TContract contract, string destUserID, int messageID)
        {
            byte[] body = null;
            if (contract != null)
            {
                if (contract is SelneVex.Engine.ContractStyle.Stream.BaseSerializeContract)
                {
                    body = (contract as SelneVex.Engine.ContractStyle.Stream.BaseSerializeContract).ToStream();
                }
                else
                {
                    body = ESPlus.Serialization.CompactPropertySerializer.Default.Serialize(contract);
                }
            }
            Messaging.Packets.HeaderBytes header = new Messaging.Packets.HeaderBytes(userID, messageType, (body == null) ? 0 : body.Length, destUserID, messageID);
            // The message gets the body with a start offset of 0 and no endpoint.
            return new Xya7D5yHirJ1lFRM0EX.Message(header, body, 0, null);

        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public override TResult CreateInstance<TResult>(PacketMessages.Message message)
        {
            Xya7D5yHirJ1lFRM0EX.Message packet = (Xya7D5yHirJ1lFRM0EX.Message)message;
            // A body length of 0 yields default(TResult), which is null for reference types,
            // without any deserialization.
            if (packet.GetHeader().GetOffset() == 0)
            {
                return default(TResult);
            }
            else
            {
                Type resultType = typeof(TResult);
                // IsSubclassOf is false for contractBaseType itself, so only types strictly
                // derived from it take the contract path.
                if (resultType.IsSubclassOf(contractBaseType))
                {
                    return SelneVex.Engine.ContractStyle.Stream.BaseSerializeContract.FromMessage<TResult>(packet);
                }
                else
                {
                    // Other types are read from the body's backing array, starting at the body
                    // offset.
                    return ESPlus.Serialization.CompactPropertySerializer.Default.Deserialize<TResult>(packet.Body.Data, packet.Body.Offset);
                }
            }
        }

        #endregion

        #region interface implement

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public byte GetProtocolId()
        {
            return Messaging.Packets.HeaderBytes.ProtocolId;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public int GetHeaderSize()
        {
            // Reads the current static size, so it reflects any earlier HeaderBytes.ComputeSizes
            // call.
            return Messaging.Packets.HeaderBytes.HeaderSize;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public PacketData.MessageHeader DecodePacket(byte[] buffer, int offset)
        {
            return Messaging.Packets.HeaderBytes.FromBytes(buffer, offset);
        }

        /// <summary>
        /// Parses the header at offset and builds a message around the bytes after it, tagged with
        /// the endpoint held in agileIPE.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public Xya7D5yHirJ1lFRM0EX.Message EncodePacket(byte[] buffer, int offset)
        {
            PacketData.MessageHeader header = DecodePacket(buffer, offset);
            if (header == null)
            {
                // A header that FromBytes rejected ends up here as null rather than as an
                // exception.
                return null;
            }
            if (header.GetOffset() == 0)
            {
                Xya7D5yHirJ1lFRM0EX.Message emptyMessage = new Xya7D5yHirJ1lFRM0EX.Message(header, null, 0, agileIPE.IPEndPoint);
                return emptyMessage;
            }
            // The body stays in the same buffer and starts right after the header. With offset 100
            // and a 36-byte header, it starts at 136.
            Xya7D5yHirJ1lFRM0EX.Message message = new Xya7D5yHirJ1lFRM0EX.Message(header, buffer, offset + header.GetLength(), agileIPE.IPEndPoint);
            return message;
        }
        #endregion

        /// <summary>
        /// Base type that CreateInstance checks to choose contract deserialization.
        /// </summary>
        private Type contractBaseType;
        private SelneVex.AgileIPE agileIPE;
    }
}
