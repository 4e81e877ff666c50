/*
 * Runs a listener for one peer-to-peer channel and turns the session manager's connect and
 * disconnect callbacks into the P2PChannelOpened and P2PChannelClosed events. StartChannel must be
 * called first: it stores the settings and port, then InitServer builds the transport handler,
 * links it to a new LoginSessionManager and initializes both. Afterwards, the send, online and
 * interrupt methods look up a peer's endpoint through the session manager by login ID and then act
 * on the handler. An ID with no known endpoint is quietly skipped, or reported as null by
 * IsPeerOnline.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using hKueqPiG3XPD322g3mV;
using SelneVex;
using Transport;
using dbrSMUiHFA1ERdjQagE;
using bbkirLiikW4ghTBWXP1;
using ESBasic;
using vdiUOx8L7ejvfCKoSPh;
using Messages;
using KwdpyDFSHSexfk7C338;
using SelneVex.Server;
using LoginSessions;
using ESPlus.Application.P2PSession;
using SelneVex.Server.UserManagement;

namespace P2PChannel.Client
{
    internal class P2PChannelManager : ChannelManagerBase
    {
        private ClientSettings config;
        private int port;
        private ITlsHandler tcpServer;
        private LoginSessionManager sessionManager;
        private bool isSelfChannel;
        private P2PSessionMessageTypeRoom channelTestMessageType;

        public event CbGeneric<string, ClientType, IPEndPoint, bool> P2PChannelOpened = delegate { };

        public event CbGeneric<string, ClientType> P2PChannelClosed = delegate { };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartChannel(string ownerID, int port, ClientSettings config, P2PSessionMessageTypeRoom channelTestMessageType)
        {
            this.config = config;
            this.port = port;
            this.channelTestMessageType = channelTestMessageType;
            // True only when the configured owner ID equals ownerID. Its negation is passed as the
            // last argument of P2PChannelOpened, so the channel's own owner connecting yields
            // false.
            this.isSelfChannel = this.config.GetOwnerID() == ownerID;
            this.InitServer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitServer()
        {
            // The listener port comes from the port argument of
            // StartChannel.
            this.tcpServer = TransportFactory.CreateTlsHandler(this.config.GetTransportOptions(), false, null, SslProtocols.None, false);
            this.tcpServer.SetPort(this.port);
            this.tcpServer.SetListeningAddress(null);
            this.tcpServer.SetServerMode(true);
            this.tcpServer.SetChannelManager(this);
            this.tcpServer.SetEnableBackgroundDetector(this.config.GetEnableBackgroundDetector());
            this.tcpServer.SetHandleSpecialMessageInBackgroundDetector(this.config.GetHandleSpecialMessageInBackgroundDetector());
            this.tcpServer.SetSilenceTimeSpanThreshold(this.config.GetSilenceTimeSpanThreshold());
            this.tcpServer.SetSingleMsgMaxTimeSpan(this.config.GetSingleMsgMaxTimeSpan());
            this.tcpServer.SocketReceiveBuffSize = this.config.SocketReceiveBuffSize;
            this.tcpServer.SocketSendBuffSize = this.config.SocketSendBuffSize;
            this.tcpServer.SetHeartBeatDetectingInterval(this.config.GetHeartBeatDetectingInterval());

            // The session manager is bound to the handler and its handlers are subscribed before
            // either object is initialized. The session manager is initialized before the handler.
            this.sessionManager = new LoginSessionManager();
            this.sessionManager.SetSurviveSpanInSecs(0);
            this.sessionManager.SetServer(this.tcpServer);
            this.sessionManager.SomeOneConnected += new CbGeneric<LoginDeviceData>(SessionManager_SomeOneConnected);
            this.sessionManager.SomeOneDisconnected += new CbGeneric<LoginDeviceData, DisconnectedType>(SessionManager_SomeOneDisconnected);
            this.sessionManager.Initialize();
            this.tcpServer.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SessionManager_SomeOneDisconnected(LoginDeviceData arg1, DisconnectedType arg2)
        {
            // DisconnectedType is not forwarded; subscribers only learn which user and client type
            // left.
            this.P2PChannelClosed(arg1.UserID, arg1.ClientType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SessionManager_SomeOneConnected(LoginDeviceData loginedInfo)
        {
            // Example: if the config owner is "A" and StartChannel got "A", isSelfChannel is true
            // and subscribers receive false.
            this.P2PChannelOpened(loginedInfo.UserID, loginedInfo.ClientType, loginedInfo.Address, !this.isSelfChannel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseConnection()
        {
            // Disposes the handler without first calling CloseAll, unlike CloseConnectionForcibly.
            this.tcpServer.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseConnectionForcibly()
        {
            // Closes every open connection before disposal, so peers are dropped explicitly rather
            // than left to disposal.
            this.tcpServer.CloseAll();
            this.tcpServer.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reconfigure()
        {
            // Builds a new handler and session manager from the stored config and port. If
            // StartChannel has not run, config is null and InitServer throws
            // NullReferenceException.
            this.InitServer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPeerInterrupted(string userID, ClientType clientType)
        {
            // Builds the login ID from user and client type; the session manager keys endpoints by
            // this ID.
            string loginID = MSideHelper.ConstructLoginID(userID, clientType);
            IPEndPoint private_ep = this.sessionManager.GetDeviceAddress(loginID);
            if (private_ep == null)
            {
                // No recorded endpoint means there is no conversation to close.
                return;
            }

            this.tcpServer.CloseConversation(private_ep, DisconnectedType.NetworkInterrupted);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool? IsPeerOnline(string userID, ClientType clientType)
        {
            string login_id = MSideHelper.ConstructLoginID(userID, clientType);
            IPEndPoint node = this.sessionManager.GetDeviceAddress(login_id);
            if (node == null)
            {
                return null;
            }
            else
            {
                return this.tcpServer.IsConnected(node);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUserLoggedIn(string userID)
        {
            // Checks by user ID alone, so any client type of that user counts.
            return this.sessionManager.IsOnline(userID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenChannel(string destUdpP2PID, Message message, bool isResend, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            // destUdpP2PID is used as the login ID as given, without ConstructLoginID.
            IPEndPoint dest_client = this.sessionManager.GetDeviceAddress(destUdpP2PID);
            if (dest_client == null)
            {
                return;
            }

            if (isResend)
            {
                ((IPeerChannelHost)this.tcpServer).ResendMessage(dest_client, message, actionTypeOnChannelIsBusy);
            }
            else
            {
                this.tcpServer.SendMessage(dest_client, message, actionTypeOnChannelIsBusy);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryConnectPeer(IPEndPoint remoteEP, ChannelStatus status, Message message)
        {
            // Any status other than None counts as handled without sending anything.
            if (status != ChannelStatus.None)
            {
                return true;
            }

            // With status None, only the TCP channel-test message type is answered. Any other type
            // returns false.
            if (message.GetHeader().GetMessageType() != this.channelTestMessageType.TcpP2PChannelTest)
            {
                return false;
            }

            // Sends the test header's payload back to remoteEP as raw bytes rather than as a full
            // message.
            this.tcpServer.SendBytesTo(remoteEP, message.GetHeader().GetPayload());
            return true;
        }
    }
}
