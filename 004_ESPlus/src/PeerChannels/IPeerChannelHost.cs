/*
 * Declares a disposable host for peer channels that also implements IBusyResponder. It keeps a
 * settable server ID and checks whether an endpoint is reachable. It can send a message to an
 * endpoint by posting, by priority, or with a user ID, fragment size and encryption flag.
 */
using System;
using System.Net;
using SelneVex;
using Messages;

namespace PeerChannels
{
    internal interface IPeerChannelHost : SessionBase.IBusyResponder, IDisposable
    {
        string ServerID { get; }
        void SetServerID(string serverID);
        bool IsAddressReachable(IPEndPoint address);
        bool Post(IPEndPoint address, Message message, ActionTypeOnChannelIsBusy actionType);
        bool TrySendWithPriority(IPEndPoint address, Message message, ActionTypeOnChannelIsBusy actionType);
        bool TrySendWithOptions(IPEndPoint address, Message message, string userID, int fragmentSize, bool encrypt);
    }
}
