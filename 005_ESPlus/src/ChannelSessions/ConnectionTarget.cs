/*
 * Declares a disposable server connection that holds an agile address, tells whether its channel
 * is busy, sends packets with a busy-channel choice and counts packets still pending.
 */
using System;

namespace ChannelSessions
{
    internal interface ConnectionTarget : ejcHXDyXB4ODKf3iDeR.IServer, IDisposable
    {
        SelneVex.AgileIPE GetAgileAddress();
        void SetAgileAddress(SelneVex.AgileIPE address);

        bool ChannelIsBusy { get; }

        bool SendPacket(PacketMessages.Message message, bool orderedIfPossible, SelneVex.ActionTypeOnChannelIsBusy actionWhenBusy = SelneVex.ActionTypeOnChannelIsBusy.AutoChoice);
        int GetPendingPacketCount();

    }
}
