using System.Net;
using ESBasic;
using ESBasic.Loggers;
using HostServices;
using Messages;
using SelneVex.Server;

namespace Transport
{
    /// <summary>
    /// The server's listening transport, as the server engine configures and drives it.
    /// </summary>
    internal interface ITlsHandler
    {
        event CbGeneric<IPEndPoint> SomeOneConnected;
        event CbGeneric<IPEndPoint, DisconnectedType> SomeOneDisconnected;
        event CbGeneric<IPEndPoint, string, SelneVex.ClientType> ConnectionBound;
        event CbGeneric<IPEndPoint> SomeOneActivated;

        int Port { get; }
        int ConnectionCount { get; }
        int MaxConnectionCount { get; }
        string ServerID { get; }
        int SocketSendBuffSize { get; set; }
        int MaxChannelCacheSize { get; set; }
        bool IPv6Enabled { get; set; }
        bool AsynConnectionEvent { get; set; }
        int UncompletedSendingCount4Busy { get; set; }

        void SetServerID(string serverID);
        void SetClusterMode(bool clusterMode);
        void SetChannelManager(ChannelManagerBase channelManager);
        void SetLogger(IAgileLogger logger);
        void SetIPAddressBinding(string ip);
        string GetIPAddressBinding();
        void SetPort(int port);
        void SetMaxMessageLength(int maxLength);
        void SetIdentity(LocalIdentity identity);
        void SetSessionHandler(ClusterServiceBase sessionHandler);
        void SetNotifier(INotifier notifier);
        void SetWriteTimeout(int timeoutInMSecs);
        void SetTcpExpiredSpanInSecs(int spanInSecs);
        void AddUserEndPoint(IPEndPoint endPoint, string userID);
        bool SendMessage(IPEndPoint endPoint, Message message);
        /// <summary>
        /// Hands a message to the session handler as if it had come in on a connection.
        /// </summary>
        Message ProcessMessage(Message message);
        void CloseConnection(IPEndPoint endPoint, DisconnectedType disconnectedType);
        void Initialize();
        void Dispose();
    }

    /// <summary>
    /// Whether a connection's channel is bound to a logged-on user yet.
    /// </summary>
    internal enum ChannelStatus
    {
        Unbound,
        Bound
    }

    /// <summary>
    /// Decides whether a message may pass on a connection in the given state.
    /// </summary>
    internal interface ChannelManagerBase
    {
        bool AllowConnection(IPEndPoint endPoint, ChannelStatus status, Message message);
    }

    /// <summary>
    /// The cluster's server tokens that are handed to clients.
    /// </summary>
    internal interface INotifier
    {
        bool IsEnabled();
        void SetEnabled(bool enabled);
        System.Collections.Generic.List<string> GetServerTokens();
        void Notify(string path);
    }
}
