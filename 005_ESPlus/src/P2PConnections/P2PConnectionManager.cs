/*
 * Keeps at most one direct channel per peer user ID, and uses that same map for sending and for
 * the busy check. Configure must run before ConnectToPeer, because each new channel takes its
 * options from the stored base settings. The interruption scan also needs the logger that
 * Configure stores. ConnectToPeer picks the peer's private or public endpoint and passes it to
 * OpenPassiveChannel, which builds, registers and announces the channel. Channels leave the map
 * through the interruption scan, DisconnectChannel or DisposeAllChannels, and only the first two
 * raise P2PChannelClosed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using ESPlus.Application.P2PSession;
using SelneVex;


namespace P2PConnections
{
    internal class P2PConnectionManager
    {
        #region Field

        string lan;//本地的公网IP
        Connection.ListenSettings baseSettings;//用于创建P2P通道的配置对象

        /// <summary>
        /// key为对方的用户ID
        /// </summary>
        SafeDictionary<string, Connection.ListenSettings> channels = new SafeDictionary<string, Connection.ListenSettings>();//P2P通道列表

        IAgileLogger logger;//记录日志

        /// <summary>
        /// 当P2PChannel打开后触发.参数依次为：1|PeerID:对方的ID；2|IPEndPoint:通道的IP端口；3|为true表示通过内网地址连接，为false表示通过公网地址连接。
        /// </summary>
        public event CbGeneric<string, IPEndPoint, bool> P2PChannelOpened = delegate { };

        /// <summary>
        /// 当P2PChannel关闭后触发.参数：PeerID对方的ID.
        /// </summary>
        public event CbGeneric<string> P2PChannelClosed = delegate { };

        #endregion



        #region New function

        /// <summary>
        /// Only stores its arguments. Nothing is checked or opened here, and a later call changes
        /// only the channels opened after it.
        /// </summary>
        public void Configure(string publicIP, Connection.ListenSettings settings, IAgileLogger agileLogger)
        {
            lan = publicIP;
            baseSettings = settings;
            logger = agileLogger;
        }



        /// <summary>
        /// 关闭所有P2P通道
        /// </summary>
        public void Shutdown()
        {
            DisposeAllChannels();
        }


        public void ConnectToPeer(UserAddressInfo peerAddress)
        {
            // A peer already in the map is skipped, even if its channel is no longer connected,
            // because only presence is checked.
            bool exists = channels.Contains(peerAddress.UserID);
            if (exists)
            {
                return;
            }

            bool samePublicIP = peerAddress.P2PAddress.PublicIP == lan;//如果P2P地址的公网IP与本地地址的公网IP一致（即在同一公网IP）则表明在同一个内网，可通过内网IP进行通信
            if (samePublicIP)
            {
                OpenPassiveChannel(peerAddress.UserID, new AgileIPE(peerAddress.P2PAddress.PrivateIP, peerAddress.P2PAddress.PrivateTcpPort), true);
                return;
            }

            OpenPassiveChannel(peerAddress.UserID, new AgileIPE(peerAddress.P2PAddress.PublicIP, peerAddress.P2PAddress.PublicTcpPort), false);

            // OpenPassiveChannel catches its own failures and leaves no entry behind. A missing
            // entry here therefore means the public attempt failed, so the private endpoint is
            // tried next and flagged true.
            bool notOpened = !channels.Contains(peerAddress.UserID);
            if (notOpened)
            {
                OpenPassiveChannel(peerAddress.UserID, new AgileIPE(peerAddress.P2PAddress.PrivateIP, peerAddress.P2PAddress.PrivateTcpPort), true);
            }
        }

        private void OpenPassiveChannel(string peerID, AgileIPE peerIPE, bool isPrivate)
        {
            // Each channel is a new object from the factory, and the calls below pass values read
            // from the base settings into it.
            Connection.ListenSettings newChannel = wPHEZNWQ9qvP8gRaISQ.ConnectionFactory.M4OkPeostp(baseSettings.KLBKMpILWg());
            try
            {
                newChannel.EeUQWhlMqC(baseSettings.LlvQmMMtOs());
                newChannel.n9t3zYe7Q7(baseSettings.by1QwZido1());
                newChannel.cYZQvav70m(baseSettings.mBTQIDNl0n());
                newChannel.aENQ2LF6YR(baseSettings.VBIQhXVRC4());
                newChannel.VUZQrj1oCw(baseSettings.j0jQeLaJr0());
                newChannel.SocketSendBuffSize = baseSettings.SocketSendBuffSize;
                newChannel.OZcjx1hgre(baseSettings.kSWjMC7xbn());
                newChannel.oYBQSwf1EC(null);
                newChannel.NlBQu35XiX(0);
                newChannel.qDscQJq4ar(peerIPE);
                // The peer endpoint is set before Initialize, and reconnection is turned off here,
                // so a dropped channel is left for the interruption scan.
                newChannel.AutoReconnect = false;
                newChannel.Initialize();
                // The handler takes no arguments, so it cannot tell which channel fired and has to
                // rescan all of them.
                newChannel.ConnectionInterrupted += new CbGeneric(OnConnectionInterrupted);
                channels.Add(peerID, newChannel);
                // This is raised inside the try, so an exception from a subscriber is caught too,
                // and the channel that was just added is then removed and disposed.
                P2PChannelOpened(peerID, newChannel.vldccBrDKR().IPEndPoint, isPrivate);//引发事件
            }
            catch (Exception)
            {
                // Removal checks object identity, so an entry for the same peer that is a
                // different object stays in the map.
                if (channels.Get(peerID) == newChannel)
                {
                    channels.Remove(peerID);
                }
                newChannel.Dispose();
            }
        }


        /// <summary>
        /// 用来检测断线了的P2P通道
        /// </summary>
        private void OnConnectionInterrupted()
        {
            try
            {
                // Disconnected peers are gathered first and removed in a separate pass, so the map
                // is not changed while its key list is being walked.
                List<string> closedList = new List<string>();
                foreach (string peerID in channels.GetKeyList())
                {
                    Connection.ListenSettings link = channels.Get(peerID);
                    bool disconnected = link != null && !link.Connected;
                    if (!disconnected)
                    {
                        continue;
                    }
                    closedList.Add(peerID);
                }
                foreach (string peerID in closedList)
                {
                    channels.Remove(peerID);
                }
                // Events fire only after every removal, so a subscriber calling HasChannel for a
                // closed peer already gets false.
                foreach (string peerID in closedList)
                {
                    P2PChannelClosed(peerID);
                }
            }
            catch (System.Exception ex)
            {
                // Scan failures are logged at high level instead of being rethrown.
                logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(6996), ErrorLevel.High);
            }
        }


        /// <summary>
        /// 关闭指定通道
        /// </summary>
        /// <param name="peerID"></param>
        public void DisconnectChannel(string peerID)
        {
            Connection.ListenSettings link = channels.Get(peerID);
            if (link == null)
            {
                return;
            }
            // The channel is disposed, then removed, and only then is P2PChannelClosed raised. An
            // unknown peer ID returns earlier with no event.
            link.Dispose();
            channels.Remove(peerID);
            P2PChannelClosed(peerID);
        }




        /// <summary>
        /// 关闭所有P2P通道
        /// </summary>
        public void DisposeAllChannels()
        {
            // Unlike DisconnectChannel, this raises no P2PChannelClosed for the channels it
            // disposes, and Shutdown relies on it.
            foreach (Connection.ListenSettings link in channels.GetAll())
            {
                link.Dispose();
            }
            channels.Clear();
        }
        #endregion


        #region 接口方法

        /// <summary>
        /// Empty, because channels open only through ConnectToPeer.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// 检测是否已经包含指定ID用户的P2P通道
        /// </summary>
        /// <param name="peerID"></param>
        /// <returns></returns>
        public bool HasChannel(string peerID)
        {
            return channels.Contains(peerID);
        }


        /// <summary>
        /// 发送数据包
        /// </summary>
        /// <param name="peerID"></param>
        /// <param name="message"></param>
        /// <param name="flag"></param>
        /// <param name="actionOnBusy"></param>
        public void Send(string peerID, MessageModels.Message message, bool flag, ActionTypeOnChannelIsBusy actionOnBusy)
        {
            Connection.ListenSettings link = channels.Get(peerID);
            // With no channel for the peer, the message is dropped without any signal, so callers
            // can check HasChannel first.
            if (link == null)
            {
                return;
            }
            link.CjucjJnsj6(message, flag, actionOnBusy);
        }



        /// <summary>
        /// 返回一个bool?值：当为null时表示指定ID的客户端没有与当前客户端创建P2P连接（比如网络故障或对方没有在线）;为真时表示此P2P链接为忙碌状态.
        /// </summary>
        /// <param name="peerID"></param>
        /// <returns></returns>
        public bool? GetChannelIsBusy(string peerID)
        {
            Connection.ListenSettings link = channels.Get(peerID);
            if (link == null)
            {
                // Null means the peer has no entry in the map, which differs from false, meaning a
                // channel exists and is not busy.
                return null;
            }
            return link.ChannelIsBusy;
        }
        #endregion
    }
}
