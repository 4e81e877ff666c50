using System.Collections.Generic;
using System.Net;
using Dispatch2;
using ESBasic;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using Messages;
using Messaging.Sending;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using Sinks;

namespace App.BasicServer
{
    /// <summary>
    /// The server's side of the basic room: logon (the basic handler decides, the relogon mode
    /// settles a second logon of the same device), heartbeat, query before logon, kick-out and the
    /// online queries. A device that logs on is announced with its address, which binds its
    /// connection.
    /// </summary>
    internal class BasicServerController : ControllerBase, IBasicController
    {
        public event CbGeneric<string, IPEndPoint> UserIpeNotified;

        public BasicMessageTypeRoom MessageTypeRoom { get; set; }
        public ContractFactory ContractRouter { get; set; }
        public IUserManager UserManager { get; set; }
        /// <summary>
        /// The engine's AutoRespondHeartBeat: each heartbeat is answered to the device that sent it.
        /// </summary>
        public bool IsRepeatLoginAllowed { get; set; }
        public IMessageSender ClientChannel { get; set; }
        public IBasicHandler BasicHandler { get; set; }
        public IPlatformUserManager PlatformUserManager { get; set; }
        public bool IsSecureLogon { get; set; }
        public List<DevicePair> DevicePairs { get; set; }

        /// <summary>
        /// The other devices of a user hear of each of its devices coming and going.
        /// </summary>
        public void SubscribeUserEvents()
        {
            this.UserManager.ClientDeviceConnected += device => this.NotifyOtherDevices(device, true);
            this.UserManager.ClientDeviceDisconnected += (device, disconnectedType) => this.NotifyOtherDevices(device, false);
        }

        private void NotifyOtherDevices(LoginDeviceData device, bool online)
        {
            UserData userData = this.UserManager.GetUserData(device.UserID);
            if (userData == null)
            {
                return;
            }
            foreach (LoginDeviceData other in userData.GetDevices())
            {
                if (other.ClientType != device.ClientType)
                {
                    Message notify = this.ContractRouter.CreateMessage<DeviceOnOfflineContract>(ResourceCipher.StringTable.Get(2232), this.MessageTypeRoom.DeviceOnOfflineNotify, new DeviceOnOfflineContract { ClientType = device.ClientType, Online = online }, device.UserID);
                    this.ClientChannel.SendToClient(false, notify, other.ClientType, ActionTypeOnChannelIsBusy.Continue);
                }
            }
        }

        public bool CanProcess(int messageType)
        {
            return this.MessageTypeRoom.Contains(messageType);
        }

        public Message ProcessMessage(Message message)
        {
            int messageType = message.GetHeader().GetPriority();
            if (messageType == this.MessageTypeRoom.Logon)
            {
                return this.Reply(message, this.Logon(message));
            }
            if (messageType == this.MessageTypeRoom.QueryBeforeLogin)
            {
                QueryBeforeLoginContract query = this.ContractRouter.ReadMessage<QueryBeforeLoginContract>(message);
                string answer = this.BasicHandler.HandleQueryBeforeLogin(new AgileIPE(message.GetRemoteEndPoint()), query.QueryType, query.Content);
                return this.Reply(message, new ResQueryBeforeLoginContract { Response = answer });
            }
            if (messageType == this.MessageTypeRoom.KickOut)
            {
                this.KickOut(this.ContractRouter.ReadMessage<KickOutContract>(message).UserBeKickedOut);
                return null;
            }
            if (messageType == this.MessageTypeRoom.GetMyIPE)
            {
                IPEndPoint endPoint = message.GetRemoteEndPoint();
                return this.Reply(message, new UserIpeResContract { IP = endPoint.Address.ToString(), Port = endPoint.Port });
            }
            if (messageType == this.MessageTypeRoom.QueryOnline)
            {
                string userID = this.ContractRouter.ReadMessage<QueryOnlineContract>(message).UserID;
                return this.Reply(message, new ResOnlineContract { Online = this.UserManager.IsUserOnLine(userID) });
            }
            if (messageType == this.MessageTypeRoom.GetAllOnlineUsers)
            {
                return this.Reply(message, new ResUsersContract(this.UserManager.GetOnlineUserList()));
            }
            if (messageType == this.MessageTypeRoom.HeartBeat && this.IsRepeatLoginAllowed)
            {
                return this.Reply<Routing.InviteRequestContract>(message, null);
            }
            // Otherwise a heartbeat needs no answer: every message keeps its device alive.
            return null;
        }

        private Message Reply<TContract>(Message request, TContract contract) where TContract : class
        {
            return this.ContractRouter.CreateMessage<TContract>(this.ContractRouter.EncryptPayload(request.GetHeader()), contract);
        }

        private ResLogonContract Logon(Message message)
        {
            ReqLogonContract request = this.ContractRouter.ReadMessage<ReqLogonContract>(message);
            string loginID = message.GetHeader().GetSenderName();
            string userID = message.GetHeader().GetPayloadText();
            ClientType clientType = message.GetHeader().GetClientType();
            string failureCause;
            if (!this.BasicHandler.VerifyUser(clientType, request.SystemToken, userID, request.Password, out failureCause))
            {
                return new ResLogonContract(LogonResult.Failed, failureCause, false, false, false);
            }

            UserData userData = this.UserManager.GetUserData(userID);
            if (userData != null)
            {
                foreach (LoginDeviceData device in userData.GetDevices())
                {
                    if (!DevicePair.IsUniquePair(this.DevicePairs, device.ClientType, clientType))
                    {
                        return new ResLogonContract(LogonResult.ClientTypeMismatched, failureCause, false, false, false);
                    }
                }

                LoginDeviceData existing = userData.GetDevice(clientType);
                if (existing != null)
                {
                    if (this.UserManager.RelogonMode == RelogonMode.IgnoreNew)
                    {
                        return new ResLogonContract(LogonResult.HadLoggedOn, failureCause, false, false, false);
                    }
                    Message pushOut = this.ContractRouter.CreateMessage<Routing.InviteRequestContract>(ResourceCipher.StringTable.Get(2232), this.MessageTypeRoom.BeingPushedOutNotify, null, userID);
                    this.ClientChannel.SendToClient(false, pushOut, clientType, ActionTypeOnChannelIsBusy.Continue);
                    this.UserManager.DisconnectUser(existing.LoginID, "pushed out by a new logon");
                }
            }

            this.UserIpeNotified?.Invoke(loginID, message.GetRemoteEndPoint());
            return new ResLogonContract(LogonResult.Succeed, failureCause, true, true, this.IsSecureLogon);
        }

        /// <summary>
        /// Tells every device of the user it is kicked out, then drops them.
        /// </summary>
        public void KickOut(string targetUserID)
        {
            UserData userData = this.UserManager.GetUserData(targetUserID);
            if (userData == null)
            {
                return;
            }
            Message notify = this.ContractRouter.CreateMessage<KickOutContract>(ResourceCipher.StringTable.Get(2232), this.MessageTypeRoom.BeingKickedOutNotify, new KickOutContract(targetUserID), targetUserID);
            this.ClientChannel.SendMessage(false, notify, ActionTypeOnChannelIsBusy.Continue);
            foreach (LoginDeviceData device in userData.GetDevices())
            {
                this.UserManager.DisconnectUser(device.LoginID, "kicked out");
            }
        }
    }
}
