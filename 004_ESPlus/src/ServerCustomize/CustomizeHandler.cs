/*
 * Connects this application server to a central server as a client, registers it there, and relays
 * messages, user state and server-to-server information between local users and other nodes.
 * StartServer hooks user-manager events, runs a pre-login query on the ServerID, logs on through
 * the passive engine, registers the server, and checks that message limits match the central side.
 * Outgoing calls serialize a contract with CompactPropertySerializer and send it through
 * CustomizeOutter under a numeric type code. Incoming data reaches HandleInformation or
 * HandleQuery, which branch on those codes and hand work to the channel sender, notifier, callback
 * handler or user manager. The setter-only properties must be assigned before StartServer, which
 * uses userManager and serverConfig at once. An optional background loop reports the online device
 * count until Stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using ESPlatform.Core;
using ESPlatform.Server;
using ESPlus;
using ESPlus.Application.Basic;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using ESPlus.Serialization;
using Messaging.Packets;
using Messaging.Sending;
using RapidClient;
using ResourceCipher;
using Server.Registry;
using Transport;
using UserSessions2;

namespace ServerCustomize
{

    /// <summary>
    /// For communication with the servers running on other nodes.
    /// </summary>
    internal class CustomizeHandler : ICustomizeHandler, IActionForwardTarget
    {
        /// <summary>
        /// Stored by StartServer and used only to kick out a user when type 121 arrives.
        /// </summary>
        private IRapidServerEngine serverEngine;

        /// <summary>
        /// Single client connection to the central server, created with the handler; every outgoing
        /// Send and Query in this class goes through it.
        /// </summary>
        private RapidPassiveEngine passiveEngine = new RapidPassiveEngine();
        /// <summary>
        /// Server for calling. 
        /// </summary>
        public IRapidPassiveEngine PassiveEngine
        {
            get { return this.passiveEngine; }
        }

        /// <summary>
        /// Exposed as the server registry. It is attached to passiveEngine only after a successful
        /// logon in StartServer, so registry calls made before that point have no engine to use.
        /// </summary>
        private RapidUserManager rapidUserManager = new RapidUserManager();

        public IServerRegistry ServerManager
        {
            get { return this.rapidUserManager; }
        }

        #region  [设置几个关键组件]

        private IUserManager userManager;
        public IUserManager UserManager
        {
            set { this.userManager = value; }
        }

        private ServerConfiguration serverConfig;
        public ServerConfiguration ServerConfig
        {
            set { this.serverConfig = value; }
        }

        private IPlatformCallbackHandler platformCallbackHandler;
        /// <summary>
        /// 设置消息处理程序。
        /// </summary>
        public IPlatformCallbackHandler PlatformCallback
        {
            // Assigning null installs an EmptyPlatformCallbackHandler, so the dispatch branches
            // for 120, 122 and 123 can call the handler without null checks.
            set { this.platformCallbackHandler = value ?? new EmptyPlatformCallbackHandler(); }
        }

        private int reportIntervalSecs;
        /// <summary>
        /// 获取或设置是否定期发送性能报告（0表示不发送）。
        /// </summary>
        public int ReconnectIntervalSecs
        {
            // Backs the interval of ReportPerformanceLoop in seconds. It is read when StartServer
            // runs: a value of 0 or less starts no loop. For example, 30 sleeps 30000 ms between
            // reports.
            get { return this.reportIntervalSecs; }
            set { this.reportIntervalSecs = value; }
        }

        private ChannelSender messageSender;

        public ChannelSender MessageSender
        {
            set { this.messageSender = value; }
        }

        #endregion


        protected IAgileLogger logger;
        /// <summary>
        /// 日志记录器。
        /// </summary>
        public IAgileLogger Logger
        {
            get { return this.logger; }
            set
            {
                // A null assignment is ignored and the previous logger is kept.
                if (value != null)
                {
                    this.logger = value;
                }
            }
        }



        private IUserQuery userQuery;
        public IUserQuery UserQueryService
        {
            set { this.userQuery = value; }
        }


        private INotifier notifier;
        public INotifier ClientNotifier
        {
            set { this.notifier = value; }
        }

        /// <summary>
        /// Set by Stop and polled by ReportPerformanceLoop between sleeps, so the loop ends only
        /// after its current sleep finishes.
        /// </summary>
        private bool stopped;
        private DateTime lastReportTime;

        /// <param name="address">中央服务器地址</param>
        /// <param name="port">中央服务器端口</param>
        public void StartServer(string address, int port, IRapidServerEngine serverEngine)
        {
            this.serverEngine = serverEngine;
            // Local user events are subscribed before connecting, so device changes start being
            // mirrored to rapidUserManager as soon as it is attached.
            this.userManager.ClientDeviceConnected += new CbGeneric<LoginDeviceData>(this.OnClientDeviceConnected);
            this.userManager.ClientDeviceDisconnected += new CbGeneric<LoginDeviceData, DisconnectedType>(this.OnClientDeviceDisconnected);
            this.userManager.UserTagChanged += new CbGeneric<string, byte[]>(this.OnUserTagChanged);
            this.userManager.P2PAddressChanged += new CbGeneric<string, P2PAddress>(this.OnP2PAddressChanged);

            string askData = this.passiveEngine.QueryBeforeLogin(address, port, -1, this.serverConfig.ServerID);
            // bool.Parse accepts only "True" or "False", ignoring case; any other reply throws
            // FormatException. A true answer raises the same formatted message as the HadLoggedOn
            // case below.
            bool result = bool.Parse(askData);
            if (result)
            {
                throw new Exception(string.Format(StringTable.GetString(0), this.serverConfig.ServerID));
            }

            // The report loop starts before logon. It sends nothing while passiveEngine.Connected
            // is false, so early iterations only sleep.
            if (this.reportIntervalSecs > 0)
            {
                Task.Run(this.ReportPerformanceLoop);
            }
            // Reconnect settings and the two event handlers are set before Initialize, so an
            // interruption during or right after logon already reaches OnConnectionInterrupted and
            // OnRelogonCompleted.
            this.passiveEngine.AutoReconnect = true;
            this.passiveEngine.Advanced.WriteTimeoutInSecs = 60;
            this.passiveEngine.ConnectionInterrupted += new CbGeneric(this.OnConnectionInterrupted);
            this.passiveEngine.RelogonCompleted += new CbGeneric<LogonResponse>(this.OnRelogonCompleted);

            LogonResponse response = this.passiveEngine.Initialize(this.serverConfig.ServerID, "", address, port, this);
            if (response.LogonResult != LogonResult.Succeed)
            {
                // HadLoggedOn gets the same ServerID-formatted message as a true pre-login answer.
                // Every other failure gets a message with the LogonResult name appended.
                if (response.LogonResult != LogonResult.HadLoggedOn)
                {
                    throw new Exception(StringTable.GetString(62)
                        + response.LogonResult.ToString());
                }
                else
                {
                    throw new Exception(string.Format(StringTable.GetString(0), this.serverConfig.ServerID));
                }
            }

            // Attach must come before RegisterServer and GetBaseInfo, which talk to the central
            // server through the attached engine.
            this.rapidUserManager.AttachEngine(this.passiveEngine);
            ApplicationServerInfo result2 = new ApplicationServerInfo(this.serverConfig);
            this.rapidUserManager.RegisterServer(result2);

            AcmsBaseInfo baseInfo = this.rapidUserManager.GetBaseInfo();
            // Both sides must agree on the maximum message length and on the packet header length.
            // These checks run after registration, so a mismatch throws while the server is
            // already registered.
            if (baseInfo.MaxLengthOfMessage != GlobalUtil.MaxLengthOfMessage)
            {
                throw new Exception(StringTable.GetString(138));
            }
            if (baseInfo.MessageHeaderLen != MessagePacket.HeaderLength)
            {
                throw new Exception(StringTable.GetString(254));
            }
        }

        private void OnClientDeviceDisconnected(LoginDeviceData device, DisconnectedType disconnectedType)
        {
            // A device that was pushed out is left recorded. Every other disconnect type removes
            // the record for its LoginID.
            if (disconnectedType != DisconnectedType.BeingPushedOut)
            {
                this.rapidUserManager.DisconnectUser(device.LoginID);
            }
        }
        private void OnClientDeviceConnected(LoginDeviceData device)
        {
            this.rapidUserManager.RecordLoginDevice(device);
        }
        private void OnRelogonCompleted(LogonResponse response)
        {
            // A failed relogon returns silently; the registration is retried only on the next
            // successful relogon.
            if (response.LogonResult != LogonResult.Succeed)
            {
                return;
            }
            this.logger.LogWithTime(StringTable.GetString(368));
            ApplicationServerInfo result = new ApplicationServerInfo(this.serverConfig);
            // Unlike the first registration, this one overwrites IP with the local address of the
            // current connection.
            result.IP = this.passiveEngine.BasicOutter.GetMyIPE().Address.ToString();
            this.rapidUserManager.RegisterServer(result);
            // All devices that are logged in locally are re-recorded in one call, since the
            // central side may have lost them while the connection was down.
            List<LoginDeviceData> allDevices = this.userManager.GetAllLoginDevice();
            this.rapidUserManager.RecordLoginDevice(allDevices);
        }


        private void OnConnectionInterrupted()
        {
            //记日志
            this.logger.LogWithTime(StringTable.GetString(406));            
        }

        #region [与逻辑服务器交互相关的方法]

        /// <summary>
        /// Receives pushed data from the central server and branches on infoType. Codes 0, 1, 2, 3,
        /// 13, 120 and 123 match what the Forward overloads, ForwardRemoval, SendNotification,
        /// SendServerInformation and SendInformation in this class send. An unknown code does
        /// nothing.
        /// </summary>
        public void HandleInformation(string conversationID, ClientType clientType, int infoType, byte[] infoValue)
        {
            if (infoType == 0)//TransferedMessageContract
            {
                TransferedMessageContract tmc = CompactPropertySerializer.Default.Deserialize<TransferedMessageContract>(infoValue, 0);
                // The body is sized by the length read from the packet header, so a Msg longer
                // than one packet has its extra bytes ignored.
                ProtocolMessage message = ProtocolMessage.Parse(tmc.Msg, 0);
                // An unknown DestUserID drops the message. Otherwise it goes to every device of
                // that user, each resolved by its own login ID.
                UserData userData = this.userManager.GetUserData(tmc.DestUserID);
                if (userData == null)
                {
                    return;
                }
                foreach (LoginDeviceData localUserDevice in userData.GetDevices())
                {
                    this.SendToLocalUser(message, localUserDevice.LoginID, true, tmc.Action);
                }
                return;
            }
            else if (infoType == 1)//TransferedMessageContract2
            {
                TransferedMessageContract2 tmc = CompactPropertySerializer.Default.Deserialize<TransferedMessageContract2>(infoValue, 0);
                ProtocolMessage message = ProtocolMessage.Parse(tmc.Msg, 0);
                // The sender has already expanded the target into login IDs, one per client type.
                // IDs with no local address are skipped by SendToLocalUser.
                foreach (string loginID in tmc.DestLoginIDList)
                {
                    this.SendToLocalUser(message, loginID, true, tmc.Action);
                }
                return;
            }
            else if (infoType == 2) //TransferedDependentMessageContract
            {
                TransferedDependentMessageContract tmc = CompactPropertySerializer.Default.Deserialize<TransferedDependentMessageContract>(infoValue, 0);
                ProtocolMessage message = ProtocolMessage.Parse(tmc.Msg, 0);
                this.SendDependentToLocalUser(message, tmc.DestLoginID, true, tmc.Token4RecordPosting, tmc.DiscardPostingCount, tmc.DependOnPre);
                return;
            }
            else if (infoType == 3)
            {
                Messages.Message message = Messages.Message.Parse(infoValue, 0);
                // ProcessMessage may return null; in that case nothing is dispatched.
                Messages.Message processed = this.messageSender.ProcessMessage(message);
                if (processed != null)
                {
                    this.messageSender.DispatchMessage(processed);
                }
                return;
            }
            else if (infoType == 13)
            {
                string path = Encoding.UTF8.GetString(infoValue);
                // Applies a notification that another node broadcast via SendNotification.
                this.notifier.Notify(path);
                return;
            }
            else if (infoType == 128)
            {
                UserServerContract userServerContract = CompactPropertySerializer.Default.Deserialize<UserServerContract>(infoValue, 0);
                this.rapidUserManager.RaiseUserDisconnected(userServerContract.ID, userServerContract.ServerID);
                return;
            }
            else if (infoType == 127)
            {
                UserServerContract userServerContract = CompactPropertySerializer.Default.Deserialize<UserServerContract>(infoValue, 0);
                this.rapidUserManager.RaiseUserConnected(userServerContract.ID, userServerContract.ServerID);
                return;
            }
            else if (infoType == 120)
            {
                Information2ServerContract i2sc = CompactPropertySerializer.Default.Deserialize<Information2ServerContract>(infoValue, 0);
                this.platformCallbackHandler.HandleBroadcast(i2sc.SourceServerID, i2sc.InformationType, i2sc.Info);
                return;
            }
            else if (infoType == 121)
            {
                this.serverEngine.BasicController.KickOut(Encoding.UTF8.GetString(infoValue));
                return;
            }
            else if (infoType == 123)
            {
                Information2ServerContract i2sc = CompactPropertySerializer.Default.Deserialize<Information2ServerContract>(infoValue, 0);
                this.platformCallbackHandler.HandleInformation(i2sc.SourceServerID, i2sc.InformationType, i2sc.Info);
                return;
            }
            else if (infoType == 124)
            {
                UserTagContract userTagContract = CompactPropertySerializer.Default.Deserialize<UserTagContract>(infoValue, 0);
                UserData data = this.userManager.GetUserData(userTagContract.UserID);
                if (data != null)
                {
                    data.SetTag(userTagContract.Tag);
                }
                return;
            }
            else if (infoType == 125)
            {
                // The cast throws InvalidCastException unless the assigned user manager is a
                // UserSessions.UserManager.
                UserServerContract userServerContract = CompactPropertySerializer.Default.Deserialize<UserServerContract>(infoValue, 0);
                ((UserSessions.UserManager)(object)this.userManager).DisconnectUser(userServerContract.ID, userServerContract.ServerID);
            }
        }

        /// <summary>
        /// Answers synchronous queries from the central server. Type 122 returns whatever the
        /// platform callback returns, 126 returns the matching login IDs as a serialized list, and
        /// any other type returns null.
        /// </summary>
        public byte[] HandleQuery(string conversationID, ClientType clientType, int infoType, byte[] infoValue)
        {
            if (infoType == 122)
            {
                Information2ServerContract i2sc = CompactPropertySerializer.Default.Deserialize<Information2ServerContract>(infoValue, 0);
                byte[] result1 = this.platformCallbackHandler.HandleQuery(i2sc.SourceServerID, i2sc.InformationType, i2sc.Info);
                return result1;
            }
            else if (infoType == 126)
            {
                List<string> allLoginIDs = this.userQuery.QueryLoginIDs(Encoding.UTF8.GetString(infoValue));
                return CompactPropertySerializer.Default.Serialize<List<string>>(allLoginIDs);
            }
            return null;
        }

        #endregion



        private bool SendDependentToLocalUser(Messages.Message message, string destLoginID, bool SupportSingleOnlyChannel, string token4RecordPosting, int discardPostingCount, bool dependOnPre)//only for user
        {
            // The address serves only as a check that the login ID is connected here; the message
            // is queued by login ID, and ordering follows token4RecordPosting, discardPostingCount
            // and dependOnPre.
            System.Net.IPEndPoint localUserAddress = this.userManager.GetUserAddressByLoginID(destLoginID);
            if (localUserAddress == null)
            {
                return false;
            }
            else
            {
                return this.messageSender.QueueMessage(message, destLoginID, token4RecordPosting, discardPostingCount, dependOnPre);
            }
        }
        /// <summary>
        /// Returns false when the login ID has no local address. Otherwise it returns the sender's
        /// result for that endpoint.
        /// </summary>
        private bool SendToLocalUser(Messages.Message message, string destLoginID, bool SupportSingleOnlyChannel, ActionTypeOnChannelIsBusy actionType)//only for user
        {

            System.Net.IPEndPoint localUserAddress = this.userManager.GetUserAddressByLoginID(destLoginID);

            if (localUserAddress == null)
            {
                return false;
            }
            else
            {
                return this.messageSender.SendMessage(SupportSingleOnlyChannel, message, localUserAddress, actionType);
            }
        }

        public void Forward(string forwardEventKeyword, Messages.Message content, string smdExceptLocalUserLoginID, ClientType smdExceptClientType, bool SupportSingleOnlyChannel, ActionTypeOnChannelIsBusy actionType)
        {
            // A null login ID sends nothing.
            if (smdExceptLocalUserLoginID == null)
            {
                return;
            }

            // Builds one login ID per client type except the excluded one. With types A, B and C
            // and B excluded, the list holds the IDs for A and C; the receiving node handles them
            // as type 1.
            List<string> loginIDList = new List<string>();
            foreach (ClientType cp in MSideHelper.GetAllClientTypes())
            {
                if (cp != smdExceptClientType)
                {
                    loginIDList.Add(MSideHelper.ConstructLoginID(smdExceptLocalUserLoginID, cp));
                }
            }


            TransferedMessageContract2 tmc = new TransferedMessageContract2(content.ToStream(), loginIDList, SupportSingleOnlyChannel, actionType);
                             
            // The Send result is discarded here, unlike the overloads below that return it.
            this.passiveEngine.CustomizeOutter.Send(null, 1, CompactPropertySerializer.Default.Serialize<TransferedMessageContract2>(tmc), true, actionType);
        }
        /// <summary>
        /// 发送广播信息。
        /// </summary>
        public bool Forward(string forwardEventKeyword, Messages.Message content, string smdOriginalLoginID, bool supportSingleOnlyChannel, ActionTypeOnChannelIsBusy actionType)
        {
            // Type 0 carries a user ID rather than login IDs; the receiver expands it to every
            // device of that user.
            TransferedMessageContract tmc = new TransferedMessageContract { Msg = content.ToStream(), DestUserID = smdOriginalLoginID, Post = supportSingleOnlyChannel, Action = actionType };
            return this.passiveEngine.CustomizeOutter.Send(null, 0, CompactPropertySerializer.Default.Serialize<TransferedMessageContract>(tmc), true, actionType);
        }
        /// <summary>
        /// 处理的依赖消息。(不要轻易修改token4RecordPosting参数,会影响发送逻辑)
        /// </summary>
        /// <returns>是否转发成功</returns>
        public bool Forward(string forwardEventKeyword, Messages.Message content, string destLoginID, string token4RecordPosting, int discardPostingCount, bool dependOnPre)
        {
            TransferedDependentMessageContract tmc = new TransferedDependentMessageContract { Msg = content.ToStream(), DestLoginID = destLoginID, Token4RecordPosting = token4RecordPosting, DiscardPostingCount = discardPostingCount, DependOnPre = dependOnPre };
            // Dependent messages always use Continue when the channel is busy. Whatever actionType
            // the caller wants is not part of this contract.
            return this.passiveEngine.CustomizeOutter.Send(null, 2, CompactPropertySerializer.Default.Serialize<TransferedDependentMessageContract>(tmc), true, ActionTypeOnChannelIsBusy.Continue);
        }

        public bool ForwardRemoval(string forwardEventKeyword, Messages.Message content)
        {
            // Type 3 sends the raw message stream with no contract wrapper; the receiver parses it
            // directly as a Messages.Message.
            return this.passiveEngine.CustomizeOutter.Send(null, 3, content.ToStream(), true, ActionTypeOnChannelIsBusy.Continue);
        }

        public void SendNotification(string path)
        {
            // The local notifier is called first and the path is then sent out as UTF-8 under type
            // 13. Receivers call only their own notifier and do not send it on.
            this.notifier.Notify(path);
            this.passiveEngine.CustomizeOutter.Send(null, 13, Encoding.UTF8.GetBytes(path), true, ActionTypeOnChannelIsBusy.Continue);

        }

        public bool SendInformation(string destServerID, int infoType, byte[] infoValue)
        {
            Information2ServerContract i2sc = new Information2ServerContract()
            {
                InformationType = infoType,
                Info = infoValue,
                SourceServerID = this.passiveEngine.CurrentUserID
            };
            byte[] data = CompactPropertySerializer.Default.Serialize<Information2ServerContract>(i2sc);
            // Always returns true, whatever Send reports. SourceServerID is the engine's current
            // user ID, which is the ServerID used at logon.
            this.passiveEngine.CustomizeOutter.Send(destServerID, 123, data, true, ActionTypeOnChannelIsBusy.Continue);
            return true;
        }

        public void SendServerInformation(int infoType, byte[] infoValue)
        {
            Information2ServerContract i2sc = new Information2ServerContract()
            {
                InformationType = infoType,
                Info = infoValue,
                SourceServerID = this.passiveEngine.CurrentUserID
            };
            byte[] data = CompactPropertySerializer.Default.Serialize<Information2ServerContract>(i2sc);
            // Uses the Send overload that takes no destination. Receivers hand type 120 to
            // HandleBroadcast rather than HandleInformation.
            this.passiveEngine.CustomizeOutter.Send(120, data);
        }

        public string QueryServer(string questionConten_utf8)
        {
            byte[] dataToSend = Encoding.UTF8.GetBytes(questionConten_utf8);
            // A blocking query of type 116. A null reply yields null, and any other reply is
            // decoded as UTF-8.
            byte[] result = this.passiveEngine.CustomizeOutter.Query(116, dataToSend);
            string result2 = null;
            if (result != null)
            {
                result2 = Encoding.UTF8.GetString(result);
            }
            return result2;
        }

        private void OnUserTagChanged(string userID, byte[] tag)
        {
            // Sends the raw tag bytes for the user through the registry, keeping the central
            // side's copy in step with local tag changes.
            this.rapidUserManager.SendRawData(userID, tag);
        }

        private void OnP2PAddressChanged(string userID, P2PAddress address)
        {
             this.rapidUserManager.SetP2PAddress(userID, address);
        }
        private void ReportPerformanceLoop()
        {
            while (!this.stopped)
            {
                try
                {
                    // Reports are skipped while disconnected, so lastReportTime keeps the time of
                    // the last report that was sent.
                    bool loggon = this.passiveEngine.Connected;
                    if (loggon)
                    {
                        // The count is of login devices, not users, so one user signed in on two
                        // client types counts as 2.
                        this.passiveEngine.CustomizeOutter.Send(12, CompactPropertySerializer.Default.Serialize<PerformanceContract>(new PerformanceContract { OnlineCount = this.userManager.GetAllLoginDevice().Count }));
                        this.lastReportTime = DateTime.Now;
                    }
                }
                catch (Exception ee)
                {
                    // Any failure is logged and the loop keeps running.
                    this.logger.Log(ee, StringTable.GetString(444), ErrorLevel.Standard);
                }
                // The sleep is outside the try, so an exception still waits a full interval
                // before the next attempt.
                Thread.Sleep(this.reportIntervalSecs * 1000);
            }
            this.logger.LogWithTime(StringTable.GetString(568));
        }

        /// <summary>
        /// Each step has its own empty catch, so a failed unregister still closes the engine and
        /// Stop never throws. Setting stopped does not interrupt a sleep in progress, so the report
        /// loop may run once more afterwards.
        /// </summary>
        public void Stop()
        {
            try
            {
                this.stopped = true;
                this.rapidUserManager.UnregisterServer(this.serverConfig.ServerID);
            }
            catch
            {
            }
            try
            {
                this.passiveEngine.Close();
            }
            catch
            {
            }
        }      

        
    }
}
