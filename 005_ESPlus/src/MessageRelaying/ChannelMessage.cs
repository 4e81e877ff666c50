/*
 * Declares a packet pipeline. Relay processors can only be added, while envelope rules and packet
 * handlers can be both added and removed. A packet can be forwarded or transformed, and each call
 * gives back a message.
 */
using ESBasic;

namespace MessageRelaying
{
    internal interface ChannelMessage
    {
        [System.Runtime.CompilerServices.SpecialName]
        void AddRelayListener(PacketTransform.IProcessor processor);
        [System.Runtime.CompilerServices.SpecialName]
        void AddEnvelopeHandler(MessageFilters.IRule rule);
        [System.Runtime.CompilerServices.SpecialName]
        void RemoveEnvelopeHandler(MessageFilters.IRule rule);
        PacketMessages.Message ForwardPacket(PacketMessages.Message message);
        PacketMessages.Message TransformPacket(PacketMessages.Message message);

        void AddPacketHandler(CbGeneric<PacketMessages.Message> handler);
        void RemovePacketHandler(CbGeneric<PacketMessages.Message> handler);
    }
}
