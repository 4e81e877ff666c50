/*
 * Three channel choices, from P2PChannelFirst at 0 to ByP2PChannel at 2.
 */
namespace ESPlus.Application.CustomizeInfo.Passive
{
    public enum ChannelMode { P2PChannelFirst, TransferByServer, ByP2PChannel }
}
