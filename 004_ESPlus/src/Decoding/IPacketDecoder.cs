/*
 * Declares a decoder that turns raw bytes from a remote endpoint into a decoded packet.
 */
using System.Net;

namespace Decoding
{
    internal interface IPacketDecoder
    {
        Packets.DecodedPacket DecodePacket(IPEndPoint remote, byte[] data);
    }
}
