/*
 * Keeps a table of open peer-to-peer channels, keyed by peer name and fed by two transports: a TCP
 * connection manager and a relay-server bridge. SetListenSettings, SetLogger and
 * SetMessageTypeRoom must run before Start, because Start passes their values to both transports
 * and subscribes to each transport's open and close events. Those events add or remove entries in
 * the shared dictionary and re-raise the manager's own events. Sending looks up the peer's state,
 * uses the TCP channel when one exists, and otherwise falls back to the relay bridge.
 */
using System;
using System.Collections.Generic;
using ESBasic.Loggers;
using ESPlus.Rtp;
using ESBasic;
using ESPlus.Application.P2PSession.Passive;
using ESBasic.Network.Natives;
using ESPlus.Serialization;
using System.Net;
using ESPlus.Application.P2PSession;
using ESBasic.ObjectManagement.Managers;
using SelneVex;
using SelneVex.Core;
using System.Threading.Tasks;
using ESPlus.Rtp.Network;
using ChannelFramework;
using SessionApi;
using P2PConnections;
using P2PServer;
using MessageModels;
using Connection;
using Contracts;
using ChannelMessages;
namespace App.P2PChannels
{
    internal class P2PChannelManager : IP2PChannelHost, IPeerSessionControl, IDisposable
    {
        /// <summary>
        /// Both events start with empty delegates, so they can be raised without a null check.
        /// </summary>
        public event CbGeneric<P2PChannelState> P2PChannelOpened = delegate { };
        public event CbGeneric<P2PChannelState> P2PChannelClosed = delegate { };
        #region private

        string localUserID;
        SafeDictionary<string, P2PChannelState> p2pChannelsDic = new SafeDictionary<string, P2PChannelState>();

        RelayServerBridge udpHolder;
        P2PConnectionManager tcpHolder;

        ListenSettings listenSettings;
        IAgileLogger logger;
        P2PSessionMessageTypeRoom msgTypes;

        bool messageEncrypted;
        volatile bool isRunning = false;
        #endregion

        public void SetListenSettings(ListenSettings listenSettings)
        {
            this.listenSettings = listenSettings;
        }

        public void SetLogger(IAgileLogger logger)
        {
            // A null logger is replaced by an empty logger, so the Log call in SendMessage needs
            // no null check.
            this.logger = logger == null ? new EmptyAgileLogger() : logger;
        }

        public void SetMessageTypeRoom(P2PSessionMessageTypeRoom msgTypes)
        {
            this.msgTypes = msgTypes;
        }

        /// <summary>
        /// Returns the flag that is copied into each new channel state's Enabled property.
        /// </summary>
        public bool GetEnabled()
        {
            return messageEncrypted;
        }

        public void SetEnabled(bool messageEncrypted)
        {
            this.messageEncrypted = messageEncrypted;
        }

        public int GetPort()
        {
            return this.listenSettings.Port;
        }

        /// <summary>
        /// localPort goes only to the relay bridge. isRunning is set last, so RequestConnection
        /// ignores calls until both transports are created and wired.
        /// </summary>
        public void Start(string localUserID, int localPort, string name)
        {
            this.localUserID = localUserID;

            this.tcpHolder = new P2PConnectionManager();
            this.tcpHolder.Configure(name, this.listenSettings, this.logger);

            this.udpHolder = new RelayServerBridge();
            this.udpHolder.ConfigureSession(name, localPort, this.listenSettings, msgTypes);

            udpHolder.P2PChannelClosed += p2pChannelsDic_P2PChannelClosed;
            udpHolder.P2PChannelOpened += new CbGeneric<string, IPEndPoint, bool>(p2pChannelsDic_P2PChannelOpened);

            tcpHolder.P2PChannelClosed += p2pChannelsDic_P2PChannelClosed;
            tcpHolder.P2PChannelOpened += new CbGeneric<string, IPEndPoint, bool>(p2pChannelsDic_P2PChannelOpened);

            this.isRunning = true;
        }

        /// <summary>
        /// Both transports share this handler, and every state records ProtocolType.TCP whichever
        /// transport raised the event. Enabled is copied from the current flag, so a later
        /// SetEnabled call leaves existing channels unchanged. After the open event is raised, a
        /// TcpP2PChannelTest message with an empty contract goes out through SendMessage. When
        /// Enabled is false, SendMessage returns false and no test message is sent.
        /// </summary>
        void p2pChannelsDic_P2PChannelOpened(string name, IPEndPoint endpoint, bool isInitiative)
        {
            P2PChannelState state = new P2PChannelState(name, ProtocolType.TCP, new AgileIPE(endpoint), DateTime.Now, true, isInitiative);
            state.Enabled = this.messageEncrypted;

            this.p2pChannelsDic.Add(name, state);
            P2PChannelOpened(state);

            MessageFactory factory = (MessageFactory)this.listenSettings.GetMessageFactory();
            Message tranportInfo = factory.SynTransportInfo<EmptyContract>(this.localUserID, msgTypes.TcpP2PChannelTest, null, name);
            Message message = this.listenSettings.GetContext().GetMessageBuilder().Build(tranportInfo);
            this.SendMessage(name, message, false, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Unknown names are ignored, so a close reported by both transports raises
        /// P2PChannelClosed only once.
        /// </summary>
        void p2pChannelsDic_P2PChannelClosed(string name)
        {
            P2PChannelState state = this.p2pChannelsDic.Get(name);
            if (state == null)
            {
                return;
            }

            this.p2pChannelsDic.Remove(name);

            P2PChannelClosed(state);
        }

        #region IDisposable 成员

        /// <summary>
        /// Dispose must follow Start, since both holders are used here without a null check.
        /// </summary>
        public void Dispose()
        {
            this.udpHolder.StopServer();
            this.tcpHolder.Shutdown();
        }

        #endregion

        public void RequestConnection(UserAddressInfo userInfo)
        {
            if (!this.isRunning)
            {
                return;
            }

            // A user the relay bridge already reports as online gets no TCP connection attempt.
            if (this.udpHolder.IsUserOnline(userInfo.UserID))
            {
                return;
            }

            this.tcpHolder.ConnectToPeer(userInfo);
        }

        public void P2PConnectAsyn(UserAddressInfo userInfo)
        {
            // The request runs on the thread pool and the task is not awaited, so the caller never
            // sees its outcome.
            Task.Run(() => this.RequestConnection(userInfo));
        }

        /// <summary>
        /// Both transports are told to drop the peer. The dictionary entry goes away only when a
        /// transport raises its closed event.
        /// </summary>
        public void CloseChannel(string userUDID)
        {
            this.udpHolder.DisconnectUnreachableUser(userUDID);
            this.tcpHolder.DisconnectChannel(userUDID);
        }

        public void CloseAllChannels()
        {
            // The table is cleared directly, without raising P2PChannelClosed for each entry. The
            // null checks below let this run before Start.
            this.p2pChannelsDic.Clear();

            if (this.udpHolder != null)
            {
                this.udpHolder.Shutdown();
            }

            if (this.tcpHolder != null)
            {
                this.tcpHolder.DisposeAllChannels();
            }
        }

        /// <summary>
        /// Restarts the relay server and clears the TCP channels, but leaves the dictionary
        /// untouched.
        /// </summary>
        public void ResetChannels()
        {
            this.udpHolder.StartServer();
            this.tcpHolder.ClearAllP2PChannel();
        }

        public Dictionary<string, P2PChannelState> GetP2PChannelState()
        { 
            return this.p2pChannelsDic.ToDictionary();
        }
        public P2PChannelState GetP2PChannelState(string remoteUserID)
        {
            return this.p2pChannelsDic.Get(remoteUserID);
        }
        /// <summary>
        /// Returns false when the peer has no state, when its state is disabled, or when the
        /// transport throws (the exception is logged). MessageSent is counted only after a send
        /// that did not throw.
        /// </summary>
        public bool SendMessage(string userID, Message message,
            bool wrapMessage, ActionTypeOnChannelIsBusy strategyOnBusy)
        {

            var state = this.p2pChannelsDic.Get(userID);
            if (state == null || !state.Enabled)
            {
                return false;
            }
            try
            {
                // A TCP channel takes priority over the relay for the same peer.
                bool isTcp = this.tcpHolder.HasChannel(userID);
                if (isTcp)
                {
                    this.tcpHolder.SendP2PMessage(userID, message, wrapMessage, strategyOnBusy);
                }
                else
                {
                    this.udpHolder.SendP2PMessage(userID, message, wrapMessage, strategyOnBusy);
                }

                state.MessageSent();
                return true;
            }
            catch (Exception ex) { this.logger.Log(ex, "发送操作失败!", ErrorLevel.High); }

            return false;
        }
        public bool IsP2PChannelExist(string remoteUserID)
        {
            return this.p2pChannelsDic.Contains(remoteUserID);
        }

        /// <summary>
        /// Returns null when no channel state exists. Otherwise it returns the TCP manager's busy
        /// answer if that is non-null, then the relay's reachability answer, and null when neither
        /// transport knows the user.
        /// </summary>
        public bool? GetChannelStatus(string userID)
        {
            var state = this.GetP2PChannelState(userID);
            if (state == null)
            {
                return null;
            }
            var isUDP = this.tcpHolder.GetChannelIsBusy(userID);
            
            if (isUDP != null)
            {
                return isUDP.Value;
            }

            isUDP = this.udpHolder.GetUserReachability(userID);
            if (isUDP != null)
            {
                return isUDP.Value;
            }

            return null;
        }
    }
}
