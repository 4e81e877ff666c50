/*
 * Declares disposable control of peer-to-peer channels. It checks whether a channel exists for a
 * user and sends messages to a destination user, with ordering and busy-channel options.
 */
using SelneVex;
using System;

namespace P2PChannelSending
{
    internal interface IPeerSessionControl : IDisposable
    {
        bool SendMessage(string destUserID, PacketMessages.Message message, bool orderedIfPossible, ActionTypeOnChannelIsBusy actionWhenP2PChannelIsBusy = ActionTypeOnChannelIsBusy.AutoChoice);
        bool IsP2PChannelExist(string userID);
    }
}
