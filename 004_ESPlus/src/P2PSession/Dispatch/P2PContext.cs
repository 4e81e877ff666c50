using System;
using System.Net;
using System.Net.Sockets;
using ESBasic;
using ESBasic.Loggers;
using ESPlus.Application.P2PSession;
using ESPlus.Application.P2PSession.Passive;
using Messages;
using P2PSession.Sender;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using SelneVex.Server.UserManagement;
using Transport;

namespace P2PSession.Dispatch
{
    /// <summary>
    /// The client's P2P side, set up by the engine after a logon that allows P2P: the UDP channel
    /// manager, which also answers invites (the client runs no TCP P2P listener), and the P2P
    /// logon that tells the server where the other users can reach this one.
    /// </summary>
    internal class P2PContext : IP2PController, MessageSending.ChannelObserver, IDisposable
    {
        private AgileIPE p2pServerAddress;
        private IAgileLogger logger;
        private ClientSettings engine;
        private P2PSessionSender sessionSender;
        private P2PSessionMessageTypeRoom messageTypeRoom;
        private P2PChannels2.P2PChannelManager channelManager;
        private bool securityLogEnabled;
        private string publicIP;

        public event CbGeneric<P2PChannelState> P2PChannelClosed;

        public event CbGeneric AllP2PChannelClosed;

        public void SetP2PServerAddress(AgileIPE address)
        {
            this.p2pServerAddress = address;
        }

        public void SetLogger(IAgileLogger logger)
        {
            this.logger = logger ?? new EmptyAgileLogger();
        }

        public void SetEngine(ClientSettings engine)
        {
            this.engine = engine;
        }

        public void SetSessionSender(P2PSessionSender sender)
        {
            this.sessionSender = sender;
        }

        public void SetMessageTypeRoom(P2PSessionMessageTypeRoom room)
        {
            this.messageTypeRoom = room;
        }

        /// <summary>
        /// Asks the server for this client's public address (blocks on the query), then opens the
        /// UDP socket towards the P2P server. The P2P logon goes out once the P2P server has told
        /// the public UDP port.
        /// </summary>
        public void Initialize(string loginID, bool securityLogEnabled)
        {
            this.Initialize(loginID, securityLogEnabled, this.sessionSender.GetPublicEndPoint().Address.ToString());
        }

        /// <summary>
        /// The steps of Initialize after the server's answer to the public-IP query (the server
        /// finds that address by the device prefix of the login ID).
        /// </summary>
        internal void Initialize(string loginID, bool securityLogEnabled, string publicIP)
        {
            this.securityLogEnabled = securityLogEnabled;
            this.publicIP = publicIP;

            this.channelManager = new P2PChannels2.P2PChannelManager();
            this.channelManager.SetServerEndPoint(this.p2pServerAddress);
            this.channelManager.SetSettings(this.engine);
            this.channelManager.SetRoomMessageType(this.messageTypeRoom);
            this.channelManager.SetLogger(this.logger);
            this.channelManager.SetEnabled(true);
            this.channelManager.P2PChannelOpened += this.OnP2PChannelOpened;
            this.channelManager.P2PChannelClosed += this.OnP2PChannelClosed;
            this.channelManager.AddReadyHandler(this.OnChannelManagerReady);
            this.channelManager.Initialize(loginID, this.publicIP, this.sessionSender);
        }

        private void OnChannelManagerReady()
        {
            P2PAddress address = new P2PAddress();
            address.PublicIP = this.publicIP;
            address.PublicUdpPort = this.channelManager.GetLocalPort();
            address.PrivateIP = this.GetPrivateIP();
            address.PrivateUdpPort = this.channelManager.GetUdpSocketPort();
            this.sessionSender.SendLogon(address);
        }

        /// <summary>
        /// The local address the system routes to the P2P server from; connecting a UDP socket
        /// sends nothing.
        /// </summary>
        private string GetPrivateIP()
        {
            IPEndPoint server = this.p2pServerAddress.IPEndPoint;
            using (Socket socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(server);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }

        private void OnP2PChannelOpened(P2PChannelState state)
        {
            if (this.securityLogEnabled)
            {
                this.logger.LogWithTime("P2P channel opened: " + state.DestUserID + " at " + state.DestIPE);
            }
        }

        private void OnP2PChannelClosed(P2PChannelState state)
        {
            if (this.securityLogEnabled)
            {
                this.logger.LogWithTime("P2P channel closed: " + state.DestUserID + " at " + state.DestIPE);
            }
            CbGeneric<P2PChannelState> handler = this.P2PChannelClosed;
            if (handler != null)
            {
                handler(state);
            }
        }

        internal P2PChannels2.P2PChannelManager GetChannelManager()
        {
            return this.channelManager;
        }

        internal P2PConnector GetConnector()
        {
            return this.channelManager;
        }

        public P2PChannelState GetP2PChannelState(string userID, ClientType clientType)
        {
            return this.channelManager.GetP2PChannelState(userID, clientType);
        }

        public IUdpSessionStateViewer GetUdpSessionStateViewer()
        {
            return this.channelManager.GetUdpSession() as IUdpSessionStateViewer;
        }

        /// <summary>
        /// The inviting side: the UDP invite, passed on by the server, has the user's devices
        /// connect to this client (P2PMessageRouter answers it), and this client connects to the
        /// device at the address the server gives, as an invited side does. Each side sends on the
        /// session it opened, so the channel is there both ways once both are accepted.
        /// </summary>
        public void P2PConnect(string userID, ClientType clientType)
        {
            this.sessionSender.InviteUdp(userID);
            this.channelManager.P2PConnectAsyn(this.sessionSender.GetUserData(userID, clientType));
        }

        public bool IsP2PChannelExist(string userID)
        {
            return this.channelManager.IsP2PChannelExist(userID);
        }

        public bool SendMessage(string userID, Message message, bool post, ActionTypeOnChannelIsBusy actionType)
        {
            return this.channelManager.SendMessage(userID, message, post, actionType);
        }

        /// <summary>
        /// Closes the channel to one device of the user (that device went offline).
        /// </summary>
        public void CloseChannels(string userID, ClientType clientType)
        {
            this.channelManager.RemoveChannel(userID, clientType);
        }

        /// <summary>
        /// Closes every channel (each raises P2PChannelClosed), then raises AllP2PChannelClosed.
        /// </summary>
        public void Dispose()
        {
            this.channelManager.Shutdown();
            CbGeneric handler = this.AllP2PChannelClosed;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
