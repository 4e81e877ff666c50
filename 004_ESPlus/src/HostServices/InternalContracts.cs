using System;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Passive;

namespace HostServices
{
    /// <summary>
    /// Internal, so this is visible only within its own assembly.
    /// </summary>
    internal interface ClusterServiceBase
    {
        void SetLogger(IAgileLogger logger);
        ConnectionEvents.IChannelSelector GetState();
        void SetState(ConnectionEvents.IChannelSelector state);
        void SetHandler(EventHandling.ISendTarget handler);
        Messages.Message ProcessMessage(Messages.Message message);
    }
}

namespace PeerTransport
{
    internal interface MessageChannel
    {
        /// <summary>
        /// Connected is nullable, so callers must handle null as a third state besides true and
        /// false.
        /// </summary>
        bool? Connected { get; }
        bool IsP2PChannelExist(string destUserID);
        bool Send(Messages.Message message, bool flag, ActionTypeOnChannelIsBusy busyAction);
        bool SendToServer(Messages.Message message, bool flag, ActionTypeOnChannelIsBusy busyAction);
        /// <summary>
        /// noP2PAction decides what happens when no peer channel to destUserID exists.
        /// </summary>
        bool SendByP2PChannel(Messages.Message message, ActionTypeOnNoP2PChannel noP2PAction, bool flag, string destUserID, ActionTypeOnChannelIsBusy busyAction);
        /// <summary>
        /// Sends the request and waits for the answer of type responseType that carries the
        /// request's message ID; the callback overload is called with it instead.
        /// </summary>
        Messages.Message Query(Messages.Message message, int? responseType);
        void Query(Messages.Message message, int responseType, Callbacks.CompletionCallback callback, object tag);
        /// <summary>
        /// As Query, but the request goes through the server even when a P2P channel exists.
        /// </summary>
        Messages.Message QueryViaServer(Messages.Message message, int? responseType);
        /// <summary>
        /// As the callback form of Query, but through the server even when a P2P channel exists.
        /// </summary>
        void AwaitCallback(Messages.Message message, int responseType, Callbacks.CompletionCallback callback, object tag);
        ChannelContexts.ChannelContext GetDataChannel();
        void SetDataChannel(ChannelContexts.ChannelContext channel);
        ResponseQueue2.ISendThrottle GetResponseQueue();
        void SetResponseQueue(ResponseQueue2.ISendThrottle queue);
    }
}

namespace ResponseQueue2
{
    /// <summary>
    /// This is disposable, so whoever owns the queue must dispose it.
    /// </summary>
    internal interface ISendThrottle : IDisposable
    {
        void PushResponse(Messages.Message response);
        /// <summary>
        /// Callbacks and pending responses are both keyed by the pair of messageType and callID.
        /// </summary>
        void RegisterCallback(int messageType, int callID, Callbacks.CompletionCallback callback, object tag);
        Messages.Message PickupResponse(int messageType, int callID);
        int ResponseTTL { get; }
        int TimeoutSec { get; }
    }
}

namespace SessionCore
{
    /// <summary>
    /// This combines the busy-responder contract with IDisposable.
    /// </summary>
    internal interface ISessionChannel : SessionBase.IBusyResponder, IDisposable
    {
        Channels.ChannelInfo GetConnectionInfo();
        void SetConnectionInfo(Channels.ChannelInfo info);
        bool CheckReady();
        UdpSessions.ReliableUdpManagerBase GetServerStatus();
    }
}

namespace EventHandling
{
    internal interface ISendTarget
    {
        void SetOwner(ItemLookup.SendTargetBase owner);
        Messages.Message ProcessMessage(Messages.Message message);
    }
}
