/*
 * Acts as the hub for a cluster of application servers, which connect to it as clients of a
 * RapidServerEngine, so each connection's user ID is a server ID. Each server reports its user
 * devices here; the gateway keeps one UserData per user in userManager, keyed by the user ID
 * parsed from each login ID, and records which server hosts each device. HandleInformation and
 * HandleQuery dispatch on infoType: messages for a user are forwarded to the servers hosting that
 * user's devices, and register, remove and tag messages update userManager and the cluster. A
 * one-second timer counts devices per server into ApplicationServerInfo.OnlineDeviceCount once the
 * started flag is set. When a server unregisters, its devices are dropped and its connection is
 * kicked.
 */
using System;
using System.Linq;

namespace ServerGateway
{
    using System.Collections.Generic;
    using System.Text;

    using ESBasic;
    using ESBasic.Loggers;
    using ESBasic.ObjectManagement.Managers;

    using SelneVex;
    using SelneVex.Server;
    using SelneVex.Server.UserManagement;

    using ESPlatform;
    using ESPlatform.Core;
    using ESPlatform.Platform;

    using ESPlus;
    using ESPlus.Application.Basic.Server;
    using ESPlus.Application.CustomizeInfo;
    using ESPlus.Serialization;
    using ESBasic.Emit.DynamicProxy;

    using Messaging.Packets;
    using Messaging.Protocol;
    using ServerCluster;

    /// <summary>
    /// 主站业务处理类的实现
    /// </summary>
    internal class PlatformGateway : IPlatformCustomizeService, ICustomizeHandler, IBasicHandler
    {
        /// <summary>
        /// Replaced by the logger passed to the constructor; CreateInterceptedService reads it.
        /// </summary>
        protected IAgileLogger Logger = new EmptyAgileLogger();
        private List<DevicePair> sameDevicePair;
        /// <summary>
        /// Set by device registration or removal on handler threads and read on the timer thread,
        /// hence volatile; the count timer does nothing until it is true.
        /// </summary>
        private volatile bool started = false;
        /// <summary>
        /// Maps a sender server ID plus a token to a target server ID for infoType 3 forwarding;
        /// the constructor falls back to a new ServerTokenAssigner when given null.
        /// </summary>
        private IServerTokenAssigner serverTokenAssigner = new ServerTokenAssigner();

        /// <summary>
        /// Raised once per forwarded payload with (source, destination, byte count); the source is
        /// an empty string except for infoType 3, which passes the sending server ID and the
        /// resolved target server ID.
        /// </summary>
        private event CbGeneric<string, string, int> DataTransferred;

        public void AddDataHandler(CbGeneric<string, string, int> handler)
        {
            this.DataTransferred += handler;
        }

        public void RemoveDataHandler(CbGeneric<string, string, int> handler)
        {
            this.DataTransferred -= handler;
        }

        /// <summary>
        /// Wires the cluster controller and the server engine together; the engine listens on
        /// appListenPort with WebSocket disabled and uses this instance as both its customize and
        /// basic handler, so every incoming information and query from a server lands in
        /// HandleInformation or HandleQuery.
        /// </summary>
        public PlatformGateway(int appListenPort, ServerClusterController clusterInfoManager, IAgileLogger l, IServerTokenAssigner serverTokenAssigner, List<DevicePair> sameDevicePair)
        {
#region 初始化网络通讯

            this.clusterInfo = clusterInfoManager;
            // Lets OnServerUnregistered drop that server's devices and kick its connection
            // whenever the cluster controller raises ServerUnregistered.
            this.clusterInfo.ServerUnregistered += new CbGeneric<string>(this.OnServerUnregistered);
            this.Logger = l;
            this.serverTokenAssigner = serverTokenAssigner??new ServerTokenAssigner();
            this.sameDevicePair = sameDevicePair;
            this.mSideController = new ESPlus.Rapid.RapidServerEngine();
            this.mSideController.WebSocketEnabled = false;
            this.mSideController.Initialize(appListenPort,this,this);
            this.mSideController.UserManager.ClientDeviceConnected += this.OnClientDeviceConnected;
            this.mSideController.UserManager.ClientDeviceDisconnected += this.OnClientDeviceDisconnected;

#endregion

#region 初始化集群的集中统计

            // First tick after 2000 ms, then every 1000 ms on a thread-pool thread.
            this.onlineCountLoopCheckTimer = new System.Threading.Timer(this.OnLoopCheckForOnlineCount, null, 2000, 1000);
#endregion
        }

        #region 维系服务器在线人数的相关信息

        private System.Threading.Timer onlineCountLoopCheckTimer = null;  //用于统计所有Server的OnlineCount的Timer。
        /// <summary>
        /// Rebuilds each server's device count from userManager on every tick. Example: user A has
        /// devices on S1 and S2 and user B one on S1, so the dictionary holds S1=2, S2=1, and a
        /// registered S3 with no devices gets 0.
        /// </summary>
        private void OnLoopCheckForOnlineCount(object state)
        {
            if (!this.started)
            {
                return;
            }

            //1. 统计各自服务器的OnlineCount
            //1.1 统计每个online用户的onlineCount
            Dictionary<string, int> serverOnlineCountDictionary = new Dictionary<string, int>();
            // Counts devices, not users, so a user logged in from two client types on one server
            // adds 2 to that server.
            List<UserData> usersData = this.userManager.GetAllReadonly();
            foreach (UserData user in usersData)
            {
                List<LoginDeviceData> devices = user.GetDevices();
                foreach (LoginDeviceData device in devices)
                {
                    if (!serverOnlineCountDictionary.ContainsKey(device.AppServerID))
                    {
                        serverOnlineCountDictionary.Add(device.AppServerID, 0);
                    }
                    ++serverOnlineCountDictionary[device.AppServerID];
                }
            }

            //1.2 统计集群里，每个服务器的onlineCount
            List<ApplicationServerInfo> servers = this.clusterInfo.GetAllServers();
            // Servers missing from the dictionary are reset to 0 explicitly, otherwise a server
            // whose last device left would keep its old count.
            foreach (ApplicationServerInfo server in servers)
            {
                if (!serverOnlineCountDictionary.ContainsKey(server.ServerID))
                {
                    server.OnlineDeviceCount = 0;
                    continue;
                }

                server.OnlineDeviceCount = serverOnlineCountDictionary[server.ServerID];
            }
        }
        #endregion

        /// <summary>
        /// The disconnected client is an application server, so its UserID is passed to
        /// UnregisterServer as the server ID.
        /// </summary>
        private void OnClientDeviceDisconnected(LoginDeviceData loginDevice, DisconnectedType type)
        {
            this.clusterInfo.UnregisterServer(loginDevice.UserID);
        }
        /// <summary>
        /// Stores the connecting server's IP from its socket address, but only if the server has
        /// already been registered in the cluster under this user ID; otherwise the connection is
        /// ignored here.
        /// </summary>
        private void OnClientDeviceConnected(LoginDeviceData loginDevice)
        {
            ApplicationServerInfo server = this.clusterInfo.GetServer(loginDevice.UserID);
            if (server == null)
            {
                return;
            }

            server.IP = loginDevice.Address.Address.ToString();
        }

        /// <summary>
        /// 当一个AppServer断开连接后
        /// </summary>
        private void OnServerUnregistered(string serverID)
        {
            // Walks every user, removes each device hosted on the departed server, and deletes
            // users left with no devices, so later sends never target that server.
            foreach (UserData userData in this.userManager.GetAllReadonly())
            {
                List<LoginDeviceData> devices = userData.GetDevices();
                foreach (LoginDeviceData ldd in devices)
                {
                    if (ldd.AppServerID != serverID)
                    {
                        continue;
                    }

                    userData.RemoveDevice(ldd.ClientType);
                }

                if (userData.DeviceCount == 0)
                {
                    this.userManager.Remove(userData.UserID);
                }
            }

            // The server's own connection is kicked after its devices are cleared.
            this.mSideController.BasicController.KickOut(serverID);
        }

        /// <summary>
        /// Delivers a payload to the one server hosting a given login: the login ID is split into
        /// user ID and client type, the device for that type is looked up, and the payload is sent
        /// unchanged, keeping its infoType, to that device's AppServerID. Unknown users or devices
        /// drop the payload silently.
        /// </summary>
        private void SendToDevice(string loginID, int clientInfoID, byte[] payload, ActionTypeOnChannelIsBusy actionType)
        {
            ClientType? ct;
            string userID = MSideHelper.ParseLoginID(loginID, out ct);
            UserData userData = this.userManager.Get(userID);
            if (userData == null)
            {
                return;
            }

            LoginDeviceData device = userData.GetDevice(ct.Value);
            if (device == null)
            {
                return;
            }

            this.mSideController.CustomizeController.Send(device.AppServerID.ToString(), clientInfoID, payload, true, actionType, null);
            this.DataTransferred?.Invoke("", loginID, payload.Length);
        }

        /// <summary>
        /// Handles one-way messages from servers; srcUserID is the sending server's ID. Forwarding
        /// cases 0 to 3 are skipped while the engine is not running; the other cases update state
        /// regardless, and unknown infoTypes are ignored.
        /// </summary>
        public void HandleInformation(string srcUserID, ClientType clientType, int infoType, byte[] payload)
        {
            switch (infoType)
            {
                // Fan-out to every device of DestUserID: the original payload goes once per device
                // to that device's server, skipping devices on the sending server, so a server
                // hosting two of the user's devices receives it twice.
                case 0:
                {
                    if (!this.mSideController.IsRunning())
                    {
                        return;
                    }

                    TransferedMessageContract ac = CompactPropertySerializer.Default.Deserialize<TransferedMessageContract>(payload, 0);
                    UserData destUser = this.userManager.Get(ac.DestUserID);
                    if (destUser == null)
                    {
                        return;
                    }

                    List<LoginDeviceData> devices = destUser.GetDevices();
                    foreach (LoginDeviceData ldd in devices)
                    {
                        if (ldd.AppServerID == srcUserID)
                        {
                            continue;
                        }

                        this.mSideController.CustomizeController.Send(ldd.AppServerID.ToString(), infoType, payload, true, ac.Action, null);
                        this.DataTransferred?.Invoke("", ldd.LoginID, payload.Length);
                    }
                    return;
                }
                // Sends to an explicit list of login IDs, each routed to its own hosting server
                // through SendToDevice with the contract's busy-channel action.
                case 1:
                {
                    if (!this.mSideController.IsRunning())
                    {
                        return;
                    }

                    TransferedMessageContract2 contract2 = CompactPropertySerializer.Default.Deserialize<TransferedMessageContract2>(payload, 0);
                    foreach (string destLoginID in contract2.DestLoginIDList)
                    {
                        this.SendToDevice(destLoginID, infoType, payload, contract2.Action);
                    }
                    return;
                }
                // Sends to a single login ID with ActionTypeOnChannelIsBusy.Continue.
                case 2:
                {
                    if (!this.mSideController.IsRunning())
                    {
                        return;
                    }

                    TransferedDependentMessageContract dependentContract = CompactPropertySerializer.Default.Deserialize<TransferedDependentMessageContract>(payload, 0);
                    this.SendToDevice(dependentContract.DestLoginID, infoType, payload, ActionTypeOnChannelIsBusy.Continue);
                    return;
                }
                // Routes by token instead of by user: the packet's receiver name is the token, and
                // the token assigner resolves it together with the sender's ID to a target server,
                // which receives the payload as infoType 3.
                case 3:
                {
                    if (!this.mSideController.IsRunning())
                    {
                        return;
                    }

                    IClientMessage message = MessagePacket.Parse(payload, 0);
                    string token = message.GetReceiverName();
                    string serverID = this.serverTokenAssigner.GetServerIDByToken(srcUserID, token);
                    this.mSideController.CustomizeController.Send(serverID, 3, payload, true, ActionTypeOnChannelIsBusy.Continue, null);
                    this.DataTransferred?.Invoke(srcUserID, serverID, payload.Length);
                    return;
                }
                // The sending server reports its own online count, stored against its server ID.
                case 12:
                {
                    PerformanceContract performance = CompactPropertySerializer.Default.Deserialize<PerformanceContract>(payload, 0);
                    this.clusterInfo.UpdateOnlineDeviceCount(srcUserID, performance.OnlineCount);
                    return;
                }
                // The payload is a UTF-8 user ID; its token is removed, then the same payload is
                // relayed to every connected server, the sender included.
                case 13:
                {
                    string userID = Encoding.UTF8.GetString(payload);
                    this.serverTokenAssigner.RemoveToken(userID);
                    foreach (string id in this.mSideController.UserManager.GetOnlineUserList())
                    {
                        this.mSideController.CustomizeController.Send(id, infoType, payload, null);
                    }
                    return;
                }
                // Relays the payload to every connected server except the sender.
                case 120:
                {
                    List<string> onlines = this.mSideController.UserManager.GetOnlineUserList();
                    foreach (var userId in onlines)
                    {
                        if (userId == srcUserID)
                        {
                            continue;
                        }
                        this.mSideController.CustomizeController.Send(userId, 120, payload, true, ActionTypeOnChannelIsBusy.Continue, null);
                    }
                    return;
                }
                case 103:
                {
                    ApplicationServerInfo si = CompactPropertySerializer.Default.Deserialize<ApplicationServerInfo>(payload, 0);
                    this.RegisterServer(si);
                    return;
                }
                case 104:
                {
                    LoginDeviceData loginDeviceData = CompactPropertySerializer.Default.Deserialize<LoginDeviceData>(payload, 0);
                    this.RegisterLoginDevice(loginDeviceData);
                    return;
                }
                case 105:
                {
                    List<LoginDeviceData> result = CompactPropertySerializer.Default.Deserialize<List<LoginDeviceData>>(payload, 0);
                    this.RegisterLoginDevices(result);
                    return;
                }
                // Records a device's P2P address; the login ID must parse and name an existing
                // user and device of that client type, otherwise nothing changes.
                case 106:
                {
                    UserAddressContract uac = CompactPropertySerializer.Default.Deserialize<UserAddressContract>(payload, 0);
                    ClientType? ct;
                    string userID = MSideHelper.ParseLoginID(uac.LoginID, out ct);
                    if (userID == null)
                    {
                        return;
                    }

                    UserData userData = this.userManager.Get(userID);
                    if (userData == null)
                    {
                        return;
                    }

                    LoginDeviceData ldd = userData.GetDevice(ct.Value);
                    if (ldd == null)
                    {
                        return;
                    }

                    ldd.P2PAddress = uac.Address;
                    return;
                }
                // The payload is the UTF-8 server ID itself, not a serialized contract.
                case 108:
                {
                    string serverID = Encoding.UTF8.GetString(payload);
                    this.UnregisterServer(serverID);
                    return;
                }
                case 109:
                {
                    string loginID = Encoding.UTF8.GetString(payload);
                    this.RemoveLoginId(loginID);
                    return;
                }
                case 107:
                {
                    UserTagContract ut = CompactPropertySerializer.Default.Deserialize<UserTagContract>(payload, 0);
                    this.SetUserData(ut.UserID, ut.Tag);
                    return;
                }
                // Unknown infoTypes are dropped without a reply.
                default:
                    return;
            }
        }
        /// <summary>
        /// Answers synchronous queries from servers; each case returns the serialized answer, and
        /// unknown infoTypes return null.
        /// </summary>
        public byte[] HandleQuery(string srcLoginID, ClientType clientType, int infoType, byte[] payload)
        {
            byte[] bytes = null;
            switch (infoType)
            {
                case 101:
                {
                    AcmsBaseInfo baseInfo = this.GetAcmsBaseInfo();
                    bytes = CompactPropertySerializer.Default.Serialize(baseInfo);
                    return bytes;
                }
                // Counts users in userManager, not devices, serialized with
                // CompactPropertySerializer.
                case 110:
                {
                    int onlineCount = this.UserCount;
                    bytes = CompactPropertySerializer.Default.Serialize(onlineCount);
                    return bytes;
                }
                case 111:
                {
                    // Keys of userManager are user IDs parsed from login IDs, so this returns user
                    // IDs.
                    bytes = CompactPropertySerializer.Default.Serialize(this.GetAllLoginIds());
                    return bytes;
                }
                case 112:
                {
                    UserData userData = this.GetUserData(Encoding.UTF8.GetString(payload));
                    bytes = CompactPropertySerializer.Default.Serialize(userData);
                    return bytes;
                }
                case 113:
                {
                    bool online = this.IsUserOnLine(Encoding.UTF8.GetString(payload));
                    // BitConverter encodes the bool as a single byte.
                    bytes = BitConverter.GetBytes(online);
                    return bytes;
                }
                case 114:
                {
                    List<string> guestIds = CompactPropertySerializer.Default.Deserialize<List<string>>(payload, 0);
                    List<string> onlines = this.FilterOnlineUsers(guestIds);
                    bytes = CompactPropertySerializer.Default.Serialize(onlines);
                    return bytes;
                }
                case 115:
                {
                    // Same number as case 110 but encoded as a raw 4-byte BitConverter int instead
                    // of through CompactPropertySerializer; callers must decode each case its own
                    // way.
                    int count = this.userManager.Count;
                    bytes = BitConverter.GetBytes(count);
                    return bytes;
                }
                case 102:
                {
                    string serverID = Encoding.UTF8.GetString(payload);
                    bool online = this.IsServerOnline(serverID);
                    bytes = BitConverter.GetBytes(online);
                    return bytes;
                }
                // Returns the UTF-8 ID of the server hosting a login ID, or null when the user or
                // that client-type device is unknown.
                case 116:
                {
                    string loginID = Encoding.UTF8.GetString(payload);
                    ClientType? ct;
                    string userID = MSideHelper.ParseLoginID(loginID, out ct);
                    UserData userData = this.userManager.Get(userID);
                    if (userData == null)
                    {
                        return null;
                    }

                    LoginDeviceData device = userData.GetDevice(ct.Value);
                    if (device == null)
                    {
                        return null;
                    }

                    bytes = Encoding.UTF8.GetBytes(device.AppServerID);
                    return bytes;
                }
                // Gathers lists from every other connected server: each is queried in turn with
                // infoType 126 and the forwarded payload, and all returned string lists are
                // concatenated in connection order, so one slow server delays the whole reply.
                case 117:
                {
                    List<string> allData = new List<string>();
                    List<LoginDeviceData> datas = this.mSideController.UserManager.GetAllLoginDevice();
                    foreach (var data in datas)
                    {
                        if (data.UserID == srcLoginID)
                        {
                            continue;
                        }

                        byte[] bs = this.mSideController.CustomizeController.QueryLocalClient(data.UserID, 126, payload, data.ClientType);
                        List<string> list = CompactPropertySerializer.Default.Deserialize<List<string>>(bs, 0);
                        allData.AddRange(list);
                    }
                    bytes = CompactPropertySerializer.Default.Serialize(allData);
                    return bytes;
                }
                default:
                    return bytes;
            }
        }
        /// <summary>
        /// Returns a proxy over this instance in which each IPlatformCustomizeService call passes
        /// through an ExceptionInterceptor built with the current Logger.
        /// </summary>
        public IPlatformCustomizeService CreateInterceptedService()
        {
            return ESBasic.Emit.DynamicProxy.DynamicProxyFactory.CreateEfficientAopProxy<IPlatformCustomizeService>((IPlatformCustomizeService)this, new ExceptionInterceptor(this.Logger));
        }
        /// <summary>
        /// Tells servers the message header length and the maximum message length.
        /// </summary>
        public AcmsBaseInfo GetAcmsBaseInfo()
        {
            return new AcmsBaseInfo { MessageHeaderLen = MessagePacket.HeaderLength, MaxLengthOfMessage = GlobalUtil.MaxLengthOfMessage };
        }

        /// <summary>
        /// Adds or updates one device. A new user is created, hooked to OnUserTagChanged and
        /// announced to all cluster servers with infoType 127; an existing user first has
        /// conflicting devices reported to their servers with infoType 125, then gets the new
        /// device.
        /// </summary>
        public void RegisterLoginDevice(LoginDeviceData ldd)
        {
            ClientType? ct;
            string userID = MSideHelper.ParseLoginID(ldd.LoginID, out ct);
            UserData userData = this.userManager.Get(userID);
            // A first device needs no conflict checks because the user had no devices before.
            if (userData == null)
            {
                userData = new UserData(ldd);
                userData.SetTagChangedCallback(new CbGeneric<UserData>(this.OnUserTagChanged));
                this.userManager.Add(userID, userData);
                UserServerContract usc = new UserServerContract
                    {
                        ServerID = ldd.AppServerID,
                        ID = userData.UserID
                    };
                byte[] ldds = CompactPropertySerializer.Default.Serialize(usc);
                // The 127 announcement goes out only when a user first appears, not for later
                // devices of the same user.
                List<ApplicationServerInfo> appServers = this.clusterInfo.GetAllServers();
                foreach (ApplicationServerInfo appServer in appServers)
                {
                    this.mSideController.CustomizeController.Send(appServer.ServerID, 127, ldds, true, ActionTypeOnChannelIsBusy.Continue, null);
                }

                this.started = true;
                return;
            }

            // Same client type already logged in on another server: that server is told to kick
            // the old login. Same type on the same server is simply updated below.
            LoginDeviceData oldDevice = userData.GetDevice(ct.Value);
            if (oldDevice != null && oldDevice.AppServerID != ldd.AppServerID)
            {
                this.KickedLoginDeviceData2App(oldDevice);
            }

            // With device pairs configured, devices of a different client type on other servers
            // are kicked unless DevicePair.IsUniquePair accepts the new type and theirs; devices
            // on the same server as the new one are never checked.
            if (this.sameDevicePair != null && this.sameDevicePair.Count > 0)
            {
                List<LoginDeviceData> others = userData.GetDevices();
                foreach (LoginDeviceData oldLdd in others)
                {
                    if (oldLdd.AppServerID == ldd.AppServerID || oldLdd.ClientType == ct.Value)
                    {
                        continue;
                    }

                    if (!DevicePair.IsUniquePair(this.sameDevicePair, ct.Value, oldLdd.ClientType))
                    {
                        this.KickedLoginDeviceData2App(oldLdd);
                    }
                }
            }

            // The kicked devices are only notified; this method does not remove them from
            // userData.
            userData.AddOrUpdateDevice(ldd);
            this.started = true;
        }
        /// <summary>
        /// Sends infoType 125 with a UserServerContract whose ID is the login ID, unlike the 127
        /// and 128 messages, which carry the user ID; nothing is sent if the hosting server is not
        /// registered.
        /// </summary>
        private void KickedLoginDeviceData2App(LoginDeviceData ldd)
        {
            ApplicationServerInfo server = this.clusterInfo.GetServer(ldd.AppServerID);
            if (server == null)
            {
                return;
            }

            UserServerContract userServerContract = new UserServerContract
                {
                    ServerID = ldd.AppServerID,
                    ID = ldd.LoginID
                };
            byte[] ba = CompactPropertySerializer.Default.Serialize(userServerContract);
            this.mSideController.CustomizeController.Send(server.ServerID, 125, ba, true, ActionTypeOnChannelIsBusy.Continue, null);
        }
        /// <summary>
        /// Pushes a user's new tag with infoType 124 to the server of each of the user's devices,
        /// once per device.
        /// </summary>
        private void OnUserTagChanged(UserData ud)
        {
            UserTagContract uac = new UserTagContract
                {
                    UserID = ud.UserID,
                    Tag = ud.Tag
                };
            byte[] ba = CompactPropertySerializer.Default.Serialize(uac);
            foreach (LoginDeviceData ldd in ud.GetDevices())
            {
                this.mSideController.CustomizeController.Send(ldd.AppServerID, 124, ba, true, ActionTypeOnChannelIsBusy.Continue, null);
            }
        }
        #region 继续处理message

        /// <summary>
        /// Registers devices in list order, so later entries can kick devices registered earlier in
        /// the same batch.
        /// </summary>
        public void RegisterLoginDevices(List<LoginDeviceData> deviceDatas)
        {
            foreach (LoginDeviceData data in deviceDatas)
            {
                this.RegisterLoginDevice(data);
            }
        }
        public void SetUserData(string userId, byte[] tag)
        {
            var user = this.userManager.Get(userId);
            user.UpdateTag(tag);
        }

        /// <summary>
        /// Removes one device by login ID; when it was the user's last device, the user is dropped
        /// and every cluster server gets infoType 128 naming the user and the removed device's
        /// server.
        /// </summary>
        public void RemoveLoginId(string loginID)
        {
            ClientType? ct;
            string userID = MSideHelper.ParseLoginID(loginID, out ct);
            UserData userData = this.userManager.Get(userID);
            if (userData == null)
            {
                return;
            }

            LoginDeviceData ldd = userData.GetDevice(ct.Value);
            if (ldd == null)
            {
                return;
            }

            userData.RemoveDevice(ct.Value);
            // The 128 notice is sent only when the last device goes; removing one of several
            // devices sends nothing.
            if (userData.DeviceCount == 0)
            {
                this.userManager.Remove(userID);
                UserServerContract usc = new UserServerContract
                    {
                        ServerID = ldd.AppServerID,
                        ID = userID
                    };
                byte[] ba = CompactPropertySerializer.Default.Serialize(usc);
                foreach (ApplicationServerInfo server in this.clusterInfo.GetAllServers())
                {
                    this.mSideController.CustomizeController.Send(server.ServerID, 128, ba, true, ActionTypeOnChannelIsBusy.Continue, null);
                }
            }

            // Reached only when a device was actually removed; the early returns leave started
            // unchanged.
            this.started = true;
        }
        #endregion

        /// <summary>
        /// 获得所有在线用户
        /// </summary>
        public List<UserData> GetAllUsers()
        {
            return this.userManager.GetAll();
        }

        /// <summary>
        /// 获得所有在线用户的ID
        /// </summary>
        public List<string> GetAllLoginIds()
        {
            // Returns userManager keys, which are user IDs, not full login IDs.
            return this.userManager.GetKeyList();
        }
        /// <summary>
        /// Number of users, not devices; a user with three devices counts once.
        /// </summary>
        public int UserCount
        {
            get
            {
                return this.userManager.Count;
            }
        }

        /// <summary>
        /// 判断某个userID是否online。
        /// </summary>
        public bool IsUserOnLine(string userID)
        {
            return this.userManager.Contains(userID);
        }

        /// <summary>
        /// 获得某个Client的属性信息
        /// </summary>
        public UserData GetUserData(string userID)
        {
            return this.userManager.Get(userID);
        }


        /// <summary>
        /// 返回其中在线用户的ID列表
        /// </summary>
        public List<string> FilterOnlineUsers(IEnumerable<string> guestIds)
        {
            // A null input yields an empty list; order and duplicates of the input are kept for
            // IDs that are online.
            List<string> onlines = new List<string>();
            if (guestIds == null)
            {
                return onlines;
            }
            
            foreach (string id in guestIds)
            {
                if (this.userManager.Contains(id))
                {
                    onlines.Add(id);
                }
            }

            return onlines;
        }
        /// <summary>
        /// 给集群里的所有服务器，发送广播指令
        /// </summary>
        public void BroadcastInCluster(int infoType, byte[] data)
        {
            // The data is wrapped with its infoType and sent as infoType 120 to every connected
            // server.
            Information2ServerContract cdc = new Information2ServerContract
                {
                    InformationType = infoType,
                    Info = data
                };
            byte[] payload = CompactPropertySerializer.Default.Serialize(cdc);
            foreach (string id in this.mSideController.UserManager.GetOnlineUserList())
            {
                this.mSideController.CustomizeController.Send(id, 120, payload, true, ActionTypeOnChannelIsBusy.Continue, null);
            }
        }
        /// <summary>
        /// 指令某个client下线
        /// </summary>
        public void KickOut(string loginID)
        {
            // Sends the login ID as UTF-8 with infoType 121 to every connected server; each server
            // decides whether it holds that login.
            byte[] ldds = Encoding.UTF8.GetBytes(loginID);
            foreach (string id in this.mSideController.UserManager.GetOnlineUserList())
            {
                this.mSideController.CustomizeController.Send(id, 121, ldds, true, ActionTypeOnChannelIsBusy.Continue, null);
            }
        }
        /// <summary>
        /// 向某个用户所在的服务器发起查询
        /// </summary>
        public byte[] QueryServer(string loginID, int infoType, byte[] data)
        {
            // Looks up the engine's own connection table, so loginID is a connected server's ID,
            // not a user login from userManager.
            UserData user = this.mSideController.UserManager.GetUserData(loginID);
            if (user == null)
            {
                return null;
            }

            List<LoginDeviceData> userLoginDeviceDatas = user.GetDevices();
            if (userLoginDeviceDatas == null || userLoginDeviceDatas.Count == 0)
            {
                return null;
            }

            Information2ServerContract cdc = new Information2ServerContract
                {
                    InformationType = infoType,
                    Info = data
                };
            byte[] payload = CompactPropertySerializer.Default.Serialize(cdc);
            // Only the first connected device of that ID is queried; the reply bytes are returned
            // as received.
            return this.mSideController.CustomizeController.QueryLocalClient(loginID, 122, payload, userLoginDeviceDatas[0].ClientType);
        }
        /// <summary>
        /// 向集群某个服务器发送指令
        /// </summary>
        public bool SendToServer(string loginID, int infoType, byte[] data)
        {
            Information2ServerContract cdc = new Information2ServerContract
            {
                InformationType = infoType,
                Info = data
            };
            byte[] payload = CompactPropertySerializer.Default.Serialize(cdc);
            // Fire-and-forget send as infoType 123; the result is true whether or not the send
            // reaches anyone.
            this.mSideController.CustomizeController.Send(loginID, 123, payload, true, ActionTypeOnChannelIsBusy.Continue, null);
            return true;
        }
        /// <summary>
        /// 添加服务器信息
        /// </summary>
        public void RegisterServer(ApplicationServerInfo serverInfo)
        {
            // Registration goes through the cluster controller, whose server list drives the
            // 127/128 broadcasts and the count timer.
            this.clusterInfo.RegisterServer(serverInfo);
        }
        /// <summary>
        /// 剔除服务器信息
        /// </summary>
        public void UnregisterServer(string serverID)
        {
            // When the controller raises ServerUnregistered for this ID, OnServerUnregistered
            // cleans up its devices through the constructor's subscription.
            this.clusterInfo.UnregisterServer(serverID);
        }
        /// <summary>
        /// 服务器是否在线
        /// </summary>
        public bool IsServerOnline(string serverID)
        {
            return this.clusterInfo.IsServerOnline(serverID);
        }

        /// <summary>
        /// 获得在线的人数
        /// </summary>
        public int GetOnlineUserCount()
        {
            // Same value as UserCount: users, not devices.
            return this.userManager.Count;
        }

        /// <summary>
        /// 获得所有服务器的token
        /// </summary>
        public Dictionary<string, string> GetAllServerTokens()
        {
            // Delegates to the token assigner set in the constructor.
            return this.serverTokenAssigner.GetAllServerTokens();
        }

        /// <summary>
        /// 关闭，停止listen
        /// </summary>
        public void Shutdown()
        {
            // The timer is disposed before the engine is closed, so no further count ticks are
            // started by it.
            this.onlineCountLoopCheckTimer.Dispose();
            this.mSideController.Close();
        }

        #region 类型、方法转发

        /// <summary>
        /// 存储所有在线用户
        /// </summary>
        private ObjectManager<string, UserData> userManager = new ObjectManager<string, UserData>();
        /// <summary>
        /// 集群信息管理
        /// </summary>
        private ServerClusterController clusterInfo = null;

        /// <summary>
        /// Engine whose connected clients are the application servers; their user IDs are server
        /// IDs, which is why sends to AppServerID and KickOut(serverID) go through it.
        /// </summary>
        private ESPlus.Rapid.RapidServerEngine mSideController = null;
        #endregion

        #region ICustomizeHandler Members

        /// <summary>
        /// Every login is accepted and err is left null; password and tag are not checked.
        /// </summary>
        public bool VerifyUser(ClientType clientType, string userID, string pswMD5, string tag, out string err)
        {
            err = null;
            return true;
        }
        #endregion

        #region IBasicHandler Members

        /// <summary>
        /// Only infoType -1 is answered, with "True" or "False" for whether userID is connected to
        /// the engine; every other infoType returns null.
        /// </summary>
        public string HandleQueryBeforeLogin(AgileIPE target, int infoType, string userID)
        {
            return infoType == -1 ? this.mSideController.UserManager.IsUserOnLine(userID).ToString() : null;
        }
        #endregion
    }
}
