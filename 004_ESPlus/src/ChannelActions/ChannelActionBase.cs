using System.Collections.Generic;
using ConnectionEvents;
using Messages;
using Messaging.Sending;
using SelneVex;
using SelneVex.Server.UserManagement;
using Transport;

namespace ChannelActions
{
    /// <summary>
    /// Sends a message to the devices of the user its header names as receiver, over their
    /// connections to this server. A user who is not on this server is left to the forwarding of
    /// the subclass (the cluster).
    /// </summary>
    internal abstract class ChannelActionBase : IMessageSender, ChannelSender
    {
        private IUserManager userManager;
        private ChannelHandler channelHandler;
        private ITlsHandler engine;
        private INotifier notifier;
        private bool isConnected;

        public void SetUserManager(IUserManager manager) { this.userManager = manager; }
        public void SetChannelHandler(ChannelHandler handler) { this.channelHandler = handler; }
        public void SetEngine(ITlsHandler tlsHandler) { this.engine = tlsHandler; }
        public void SetNotifier(INotifier value) { this.notifier = value; }
        public void SetIsConnected(bool connected) { this.isConnected = connected; }

        protected abstract void Forward(Message message, string destUserID, ClientType clientType, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        protected abstract bool TryForward(Message message, string destUserID, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        protected abstract bool TryForwardTo(Message message, string destUserID, string tag, int number, bool flag);
        protected abstract void ForwardRemoval(Message message);

        /// <summary>
        /// To the device of the given client type, or to every device of the user when none is
        /// given. False when nothing was sent.
        /// </summary>
        public bool SendMessage(bool post, Message message, ClientType? clientType, ActionTypeOnChannelIsBusy action)
        {
            string destUserID = message.GetHeader().GetDestUserID();
            UserData userData = this.userManager.GetUserData(destUserID);
            if (userData == null)
            {
                return this.TryForward(message, destUserID, post, action);
            }

            List<LoginDeviceData> devices = new List<LoginDeviceData>();
            if (clientType.HasValue)
            {
                LoginDeviceData device = userData.GetDevice(clientType.Value);
                if (device != null)
                {
                    devices.Add(device);
                }
            }
            else
            {
                devices.AddRange(userData.GetDevices());
            }

            bool sent = false;
            foreach (LoginDeviceData device in devices)
            {
                sent |= this.engine.SendMessage(device.Address, message);
            }
            return sent;
        }

        public bool SendMessage(bool post, Message message, ActionTypeOnChannelIsBusy action)
        {
            return this.SendMessage(post, message, null, action);
        }

        public bool SendToClient(bool post, Message message, ClientType clientType, ActionTypeOnChannelIsBusy action)
        {
            return this.SendMessage(post, message, clientType, action);
        }

        public bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag)
        {
            ClientType? clientType;
            string destUserID = MSideHelper.ParseLoginID(destLoginID, out clientType);
            if (this.userManager.GetUserData(destUserID) == null)
            {
                return this.TryForwardTo(message, destLoginID, tag, number, flag);
            }
            return this.SendMessage(true, message, clientType, ActionTypeOnChannelIsBusy.Continue);
        }

        public Message ProcessMessage(Message message)
        {
            return this.engine.ProcessMessage(message);
        }

        public void DispatchMessage(Message message)
        {
            this.SendMessage(true, message, ActionTypeOnChannelIsBusy.Continue);
        }

        bool ChannelSender.SendMessage(bool post, Message message, System.Net.IPEndPoint address, ActionTypeOnChannelIsBusy action)
        {
            return this.engine.SendMessage(address, message);
        }
    }
}
