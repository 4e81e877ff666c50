namespace ConnectionEvents
{
    /// <summary>
    /// The state a session handler keeps for one connection's channel.
    /// </summary>
    internal interface IChannelSelector
    {
    }
}

namespace ItemLookup
{
    /// <summary>
    /// The owner a send target reports to.
    /// </summary>
    internal interface SendTargetBase
    {
    }
}

namespace SessionBase
{
    /// <summary>
    /// A channel that can be asked whether it is busy.
    /// </summary>
    internal interface IBusyResponder
    {
    }

    /// <summary>
    /// A link of a session chain (App.Connection.DefaultBufferPool).
    /// </summary>
    internal interface IChainLink
    {
    }
}

namespace UdpSessions
{
    /// <summary>
    /// The manager of the reliable UDP sessions of a P2P channel.
    /// </summary>
    internal interface ReliableUdpManagerBase
    {
        event ESBasic.CbGeneric<UdpSessionTypes.UdpSessionBase> UdpSessionOpened;
        event ESBasic.CbGeneric<UdpSessionTypes.UdpSessionBase, SelneVex.Engine.Udp.Reliable.SessionClosedCause> UdpSessionClosed;
        bool IsAddressReachable(System.Net.IPEndPoint address);
        /// <summary>
        /// Sends a connect request to the endpoint (one hole-punching attempt).
        /// </summary>
        void FlushPackets(System.Net.IPEndPoint destEP);
        void CloseSessionActively(System.Net.IPEndPoint destEP);
        void CloseAllSessions();
        /// <summary>
        /// Null when there is no session with the endpoint.
        /// </summary>
        bool? IsSessionLive(System.Net.IPEndPoint destEP);
        /// <summary>
        /// The handler gets each whole buffer a session receives, with the peer's endpoint.
        /// </summary>
        void AddDataReceived(ESBasic.CbGeneric<System.Net.IPEndPoint, byte[]> handler);
    }
}

namespace Monitoring
{
    /// <summary>
    /// Reports the state of the client's connection to the server.
    /// </summary>
    internal interface ConnectionStatusReporter
    {
        event ESBasic.CbGeneric ConnectionInterrupted;
        event ESBasic.CbGeneric ConnectionRebuildStart;
        SelneVex.AgileIPE GetServerAddress();
        /// <summary>
        /// Messages queued on the connection and not yet sent.
        /// </summary>
        int GetPendingCount();
    }
}

namespace MessageSending
{
    /// <summary>
    /// Watches the messages of the P2P channels.
    /// </summary>
    internal interface ChannelObserver
    {
        bool IsP2PChannelExist(string userID);
        /// <summary>
        /// Sends over the P2P channel to the user; false when there is none.
        /// </summary>
        bool SendMessage(string userID, Messages.Message message, bool post, SelneVex.ActionTypeOnChannelIsBusy actionType);
    }
}

namespace P2PChannels2
{
    /// <summary>
    /// The client's UDP P2P channel service (P2PChannelManager).
    /// </summary>
    internal interface IP2PChannelService
    {
    }
}
