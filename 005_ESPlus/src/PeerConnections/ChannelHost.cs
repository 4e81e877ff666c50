/*
 * Declares one connection to a client. It holds the user ID, client type, channel state,
 * authentication flag, last active time and online status, and exposes its stream, remote endpoint
 * and channel address. It can transform a buffer passed by ref and mark a message as received. It
 * can also bind, verify, register and remove users and resolve a user's index.
 */
using ESBasic;
using SelneVex;
using ESPlus.Application.P2PSession.Passive;

namespace PeerConnections
{
    internal interface ChannelHost
    {
        System.DateTime GetLastActiveTime();
        bool IsOnline();

        string UserID { get; }
        ClientType GetClientType();
        void SetClientType(ClientType clientType);
        eK5C5HlsRQFclgbvmf0.ChannelState GetConnectionState();
        void SetConnectionState(eK5C5HlsRQFclgbvmf0.ChannelState state);
        bool IsAuthenticated();
        void SetAuthenticated(bool authenticated);

        bool ChannelIsBusy { get;  }
        System.IO.Stream GetStream();
        System.Net.IPEndPoint GetRemoteEndPoint();
        App.Network.Ports.PortWatcher GetChannelAddress();

        void TransformBuffer(ref byte[] buffer);
        void MessageReceived();
        void BindUser(string userID);
        bool VerifyUser(string userID);
        void RemoveUser(string userID2);
        void RegisterUser(string userID2);
        int ResolveUserIndex(string userID);
    }
}
