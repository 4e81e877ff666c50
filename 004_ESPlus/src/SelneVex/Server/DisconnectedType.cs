/*
 * Reasons a server-side connection ends, numbered implicitly from NetworkInterrupted at 0 to
 * MaxConnectionCountLimitted at 8.
 */
using ESBasic.Loggers;
using ESBasic;
using ESPlus.Application.CustomizeInfo.Passive;
using SelneVex.Server.UserManagement;
using ESPlus.Application.Basic.Server;

namespace SelneVex.Server
{
    public enum DisconnectedType { NetworkInterrupted, InvalidMessage, MessageWithWrongLoginID, HeartBeatTimeout, BeingPushedOut, NewConnectionIgnored, ChannelCacheOverflow, UnauthorizedClientType, MaxConnectionCountLimitted}
}
