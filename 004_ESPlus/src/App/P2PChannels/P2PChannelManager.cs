using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using SelneVex;
using ESPlus.Application.P2PSession;
using dbrSMUiHFA1ERdjQagE;
using ResourceCipher;
using Transport;

namespace App.P2PChannels
{
    internal class P2PChannelManager
    {
        string myPublicIP;
        ClientSettings settings;
        SafeDictionary<string, ClientSettings> channelDictionary = new SafeDictionary<string, ClientSettings>();
        IAgileLogger logger;

        public event CbGeneric<string, ClientType, IPEndPoint, bool> P2PChannelOpened = delegate { };
        public event CbGeneric<string, ClientType> P2PChannelClosed = delegate { };

        public void Configure(string publicIP, ClientSettings sideParams, IAgileLogger agileLogger)
        {
            myPublicIP = publicIP;
            settings = sideParams;
            logger = agileLogger;
        }

        public void Shutdown()
        {
            this.DisposeAll();
        }

        public void HandleUserAddress(UserAddressInfo info)
        {
            string loginID = MSideHelper.ConstructLoginID(info.UserID, info.ClientType);
            // An existing channel to the same login ID is kept; a repeated address report never
            // opens a second one.
            if (channelDictionary.Contains(loginID))
            {
                return;
            }

            //对方与我在同一局域网，只能尝试通过私网 IP 打洞
            if (info.P2PAddress.PublicIP == myPublicIP)
            {
                this.OpenChannel(info.UserID, info.ClientType, new AgileIPE(info.P2PAddress.PrivateIP, info.P2PAddress.PrivateTcpPort), true);
                return;
            }

            //不在同一个局域网，优先通过外网 IP 打洞
            this.OpenChannel(info.UserID, info.ClientType, new AgileIPE(info.P2PAddress.PublicIP, info.P2PAddress.PublicTcpPort), false);

            //尚未连接则再次通过私网 IP 打洞
            if (!channelDictionary.Contains(loginID))
            {
                this.OpenChannel(info.UserID, info.ClientType, new AgileIPE(info.P2PAddress.PrivateIP, info.P2PAddress.PrivateTcpPort), true);
            }
        }

        //bPrivateIP 标识是否是私有 IP
        void OpenChannel(string userID, ClientType clientType, AgileIPE dest, bool bPrivateIP)
        {
            string loginID = MSideHelper.ConstructLoginID(userID, clientType);
            ClientSettings conn = TransportFactory.CreateStreamAdapter(settings.rMsHeQluAM());

            try
            {
                conn.B0TjG9kjWCG(settings.V3JjGXW7wJB());
                conn.X3Bf8x5QwI(settings.CfljGnHw6Ka());
                conn.lWrjGNV3Zbn(settings.FWdjGYfxj9M());
                conn.d4ZjGZ41BZ3(settings.oCljGSN9Xpb());
                conn.SocketReceiveBuffSize = settings.SocketReceiveBuffSize;
                conn.SocketSendBuffSize = settings.SocketSendBuffSize;
                conn.SdOjCcQv9fs(settings.uH6jCVBS0g5());
                conn.EWgjGL4dfSl(null);
                // Passing zero here is paired with the null above; both go through members named
                // only by short codes, so their effect is left as it stands.
                conn.BuCjGsdtgsL(0);
                conn.SetServerAddress(dest);
                // A dropped peer channel is never redialed; it is removed and reported closed
                // instead, and a new channel comes only from a later address report.
                conn.AutoReconnect = false;
                conn.Initialize();
                // The handler is attached after Initialize, so an interruption during connecting
                // is not seen here; the exception path disposes the adapter instead.
                conn.ConnectionInterrupted += this.OnConnectionInterrupted;

                // The channel is registered only after Initialize succeeds, so a failed attempt
                // leaves no key and the private-address retry in HandleUserAddress still runs.
                channelDictionary.Add(loginID, conn);
                this.P2PChannelOpened(userID, clientType, conn.GetServerAddress().IPEndPoint, bPrivateIP);
            }
            catch (Exception)
            {
                // A failed connect is swallowed: no event is raised and no channel is recorded.
                if (channelDictionary.Get(loginID) == conn)
                {
                    channelDictionary.Remove(loginID);
                }
                conn.Dispose();
            }
        }

        /// <summary>
        /// The handler carries no sender, so every channel is scanned and any one no longer
        /// connected is removed, not only the one that raised the event.
        /// </summary>
        void OnConnectionInterrupted()
        {
            try
            {
                List<string> toDelete = new List<string>();
                foreach (string key in channelDictionary.GetKeyList())
                {
                    ClientSettings conn = channelDictionary.Get(key);
                    if (conn == null || conn.Connected)
                    {
                        continue;
                    }

                    toDelete.Add(key);
                }

                // Entries are removed before any close event fires, so a handler that checks
                // HasChannel or reopens the channel sees the peer as gone.
                foreach (string loginID in toDelete)
                {
                    channelDictionary.Remove(loginID);
                }

                foreach (string loginID in toDelete)
                {
                    string userID = MSideHelper.ParseLoginID(loginID, out ClientType? clientType);
                    // A key that does not parse back to a client type is still removed, but no
                    // close event is raised for it.
                    if (clientType == null)
                    {
                        continue;
                    }

                    this.P2PChannelClosed(userID, clientType.Value);
                }
            }
            catch (Exception ep)
            {
                logger.Log(ep, StringTable.nyHasm2uXY(8442), ErrorLevel.High);
            }
        }

        public void CloseChannel(string peerUserID, ClientType clientType)
        {
            string loginID = MSideHelper.ConstructLoginID(peerUserID, clientType);
            ClientSettings conn = channelDictionary.Get(loginID);
            if (conn == null)
            {
                return;
            }

            // The adapter is disposed before the key is removed, so the close event always follows
            // a disposed channel.
            conn.Dispose();
            channelDictionary.Remove(loginID);
            this.P2PChannelClosed(peerUserID, clientType);
        }

        public void DisposeAll()
        {
            while (true)
            {
                var me = channelDictionary.GetAll();
                foreach (var conn in me)
                {
                    conn.Dispose();
                }

                channelDictionary.Clear();
                break;
            }
        }

        public void Start()
        {
        }

        public bool HasChannel(string loginID)
        {
            return channelDictionary.Contains(loginID);
        }

        public void SendMessage(string peerLoginID, Messages.Message tranPacket, bool bSync, ActionTypeOnChannelIsBusy actionType)
        {
            ClientSettings conn = channelDictionary.Get(peerLoginID);
            if (conn == null)
            {
                return;
            }

            conn.SendMessage(tranPacket, bSync, actionType);
        }

        /// <summary>
        /// Null means no channel exists for this peer, which is distinct from a channel that is not
        /// busy.
        /// </summary>
        public bool? IsChannelBusy(string userID, ClientType clientType)
        {
            string loginID = MSideHelper.ConstructLoginID(userID, clientType);
            ClientSettings conn = channelDictionary.Get(loginID);
            if (conn == null)
            {
                return null;
            }

            return conn.ChannelIsBusy;
        }
    }
}
