/*
 * Choices between a P2P channel and relaying through the server.
 */
namespace ESPlus.Application.CustomizeInfo.Passive
{
    public enum ChannelMode
    {
        P2PChannelFirst, TransferByServer, ByP2PChannel
    }
}
