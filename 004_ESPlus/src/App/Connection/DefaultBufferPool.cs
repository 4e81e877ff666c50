/*
 * Sends messages to a remote UDP endpoint, gating each send on a server-status reachability check
 * combined with the caller's busy policy. Post and TrySendWithPriority apply the same gate and
 * differ only in the send call they make. TrySendWithOptions returns false without sending.
 */
using System;

namespace App.Connection
{
    internal partial class DefaultBufferPool : UdpEngineBase, SessionBase.IChainLink, Transport.IBufferPool, PeerChannels.IPeerChannelHost, SessionBase.IBusyResponder, IDisposable, SessionCore.ISessionChannel
    {
        public bool IsAddressReachable(System.Net.IPEndPoint opponent)
        {
            // Returns false when there is no server status; otherwise the status object decides
            // reachability for this endpoint.
            return this.GetServerStatus() != null && this.GetServerStatus().IsAddressReachable(opponent);
        }

        protected override UdpTransport.UdpChannel CreateChannel()
        {
            // Reuses the shared socket when one exists; otherwise the channel is built from the
            // endpoint alone.
            return this.GetSharedSocket() != null ? new UdpTransport.UdpChannel(this.GetSharedSocket(), this.EndPoint) : new UdpTransport.UdpChannel(this.EndPoint);
        }

        public bool Post(System.Net.IPEndPoint opponent, Messages.Message obj, SelneVex.ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            // Returns false only when the endpoint is reachable and the policy is Discard. An
            // unreachable endpoint with Discard still gets sent.
            if (this.IsAddressReachable(opponent) && actionTypeOnChannelIsBusy == SelneVex.ActionTypeOnChannelIsBusy.Discard)
            {
                return false;
            }

            this.SendMessage(obj, opponent);
            return true;
        }

        public bool TrySendWithPriority(System.Net.IPEndPoint opponent, Messages.Message obj, SelneVex.ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            if (this.IsAddressReachable(opponent) && actionTypeOnChannelIsBusy == SelneVex.ActionTypeOnChannelIsBusy.Discard)
            {
                return false;
            }

            // Same gate as Post, but it sends through SendObjectDirect instead of SendMessage.
            this.SendObjectDirect(obj, opponent);
            return true;
        }

        public bool TrySendWithOptions(System.Net.IPEndPoint opponent, Messages.Message obj, string msgType, int msgId, bool msgIsRequest)
        {
            return false;
        }
    }
}
