using System.Collections.Generic;
using ESBasic;
using ESPlus.Application.Contacts;
using Messages;
using Messaging.Sending;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using Sinks;
using Transport;

namespace ESPlus.Application.Contacts.Server
{
    /// <summary>
    /// Answers a user's contacts and group members from the contacts manager, relays broadcasts
    /// to the online members of a group, and tells a user's online contacts when one of its
    /// devices comes or goes.
    /// </summary>
    internal class ContactsServiceController : ControllerBase, IContactsController
    {
        private ContactsMessageTypeRoom messageTypeRoom;
        private LocalIdentity identity;
        private IMessageSender forwarder;
        private IUserManager userManager;
        private IContactsManager contactsManager;
        private IPlatformUserManager platformUserManager;

        public event CbGeneric<string, string, int, byte[], string> BroadcastReceived;

        public bool ContactsConnectedNotifyEnabled { get; set; }
        public bool ContactsDisconnectedNotifyEnabled { get; set; }

        public void SetMessageTypeRoom(ContactsMessageTypeRoom room) { this.messageTypeRoom = room; }
        public void SetIdentity(LocalIdentity localIdentity) { this.identity = localIdentity; }
        public void SetForwarder(IMessageSender sender) { this.forwarder = sender; }
        public void SetUserManager(IUserManager manager) { this.userManager = manager; }
        public void SetContactsManager(IContactsManager manager) { this.contactsManager = manager; }
        public void SetPlatformUserManager(IPlatformUserManager manager) { this.platformUserManager = manager; }

        public void Initialize()
        {
            this.userManager.ClientDeviceConnected += this.OnDeviceConnected;
            this.userManager.ClientDeviceDisconnected += this.OnDeviceDisconnected;
        }

        public bool CanProcess(int messageType)
        {
            return this.messageTypeRoom.Contains(messageType);
        }

        public Message ProcessMessage(Message message)
        {
            int messageType = message.GetHeader().GetPriority();
            string userID = message.GetHeader().GetPayloadText();
            if (messageType == this.messageTypeRoom.GetContracts)
            {
                ReqContactsContract request = this.identity.ReadMessage<ReqContactsContract>(message);
                List<string> contacts = this.contactsManager.GetContacts(userID) ?? new List<string>();
                if (request != null && request.JustOnline)
                {
                    contacts = contacts.FindAll(this.userManager.IsUserOnLine);
                }
                return this.identity.CreateMessage<ResContactsContract>(this.identity.EncryptPayload(message.GetHeader()), new ResContactsContract(contacts));
            }
            if (messageType == this.messageTypeRoom.GetGroupMembers)
            {
                string groupID = this.identity.ReadMessage<GroupContract>(message).GroupID;
                List<string> online = new List<string>();
                List<string> offline = new List<string>();
                foreach (string member in this.contactsManager.GetGroupMemberList(groupID) ?? new List<string>())
                {
                    (this.userManager.IsUserOnLine(member) ? online : offline).Add(member);
                }
                return this.identity.CreateMessage<GroupmatesContract>(this.identity.EncryptPayload(message.GetHeader()), new GroupmatesContract(online, offline));
            }
            if (messageType == this.messageTypeRoom.BroadcastByServer)
            {
                BroadcastContract broadcast = this.identity.ReadMessage<BroadcastContract>(message);
                foreach (string member in this.contactsManager.GetGroupMemberList(broadcast.GroupID) ?? new List<string>())
                {
                    if (member != userID && this.userManager.IsUserOnLine(member))
                    {
                        Message relayed = this.identity.CreateMessage<BroadcastContract>(message.GetHeader().GetSenderName(), messageType, broadcast, member);
                        relayed.GetHeader().SetClientType(message.GetHeader().GetClientType());
                        this.forwarder.SendMessage(false, relayed, broadcast.ActionTypeOnChannelIsBusy);
                    }
                }
                this.BroadcastReceived?.Invoke(userID, broadcast.GroupID, broadcast.InformationType, broadcast.Content, broadcast.Tag);
            }
            return null;
        }

        private void OnDeviceConnected(LoginDeviceData device)
        {
            if (this.ContactsConnectedNotifyEnabled)
            {
                this.NotifyContacts(device.UserID, this.messageTypeRoom.ContactsConnectedNotify, new UserContract { UserID = device.UserID, ClientType = device.ClientType });
            }
        }

        /// <summary>
        /// AllClientType tells whether the user's last device went. With no contacts manager there
        /// is nobody to tell.
        /// </summary>
        private void OnDeviceDisconnected(LoginDeviceData device, DisconnectedType disconnectedType)
        {
            if (this.contactsManager == null)
            {
                return;
            }
            bool allGone = !this.userManager.IsUserOnLine(device.UserID);
            if (this.ContactsDisconnectedNotifyEnabled)
            {
                this.NotifyContacts(device.UserID, this.messageTypeRoom.ContactsOfflineNotify, new UserContract { UserID = device.UserID, ClientType = device.ClientType, AllClientType = allGone });
            }
            if (allGone)
            {
                this.contactsManager.OnUserOffline(device.UserID);
            }
        }

        private void NotifyContacts(string userID, int messageType, UserContract contract)
        {
            foreach (string contact in this.contactsManager.GetContacts(userID) ?? new List<string>())
            {
                if (contact != userID && this.userManager.IsUserOnLine(contact))
                {
                    Message notify = this.identity.CreateMessage<UserContract>(userID, messageType, contract, contact);
                    this.forwarder.SendMessage(false, notify, ActionTypeOnChannelIsBusy.Continue);
                }
            }
        }
    }
}
