namespace Relay.Messaging
{
    using System;

    internal class MessageRelay : MessageSending.MessageSender
    {
        private bool connected;
        private SelneVex.Server.UserManagement.IUserManager userManager;
        private RelayServer relayServer;
        private MessageRelaying.ChannelMessage channelMessage;
        protected ESBasic.Loggers.IAgileLogger logger;
        private Relay.Subscriptions.UserRouter userRouter;

        public bool GetConnected()
        {
            return this.connected;
        }

        public void SetConnected(bool value)
        {
            this.connected = value;
        }

        public void SetUserManager(SelneVex.Server.UserManagement.IUserManager manager)
        {
            this.userManager = manager;
        }

        public void SetRelayServer(RelayServer server)
        {
            this.relayServer = server;
            this.relayServer.SetMessageReceivedHandler(new ESBasic.CbGeneric<PacketMessages.Message>(this.HandleRelayServerMessage));
        }

        private void HandleRelayServerMessage(PacketMessages.Message message)
        {
            this.OnMessageReceived(message);
        }

        public void SetChannelMessage(MessageRelaying.ChannelMessage channel)
        {
            this.channelMessage = channel;
        }

        public void SetLogger(ESBasic.Loggers.IAgileLogger agileLogger)
        {
            this.logger = (agileLogger == null) ? new ESBasic.Loggers.EmptyAgileLogger() : agileLogger;
        }

        public void SetUserRouter(Relay.Subscriptions.UserRouter router)
        {
            this.userRouter = router;
        }

        protected virtual void OnUserOffline(PacketMessages.Message message, System.Collections.Generic.IEnumerable<string> userIDs, bool retry, SelneVex.ActionTypeOnChannelIsBusy action)
        {
        }

        protected virtual bool OnUserOffline(PacketMessages.Message message, string userID, bool retry, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            return false;
        }

        protected virtual bool OnUserOffline(PacketMessages.Message message, string userID, string token, int retryCount, bool option)
        {
            return false;
        }

        protected virtual void OnMessageReceived(PacketMessages.Message message)
        {
        }

        public PacketMessages.Message Transform(PacketMessages.Message message)
        {
            this.userRouter.Add(message.Header.DestUserID);
            return this.relayServer.Transform(message);
        }

        public bool SendMessage(bool viaChannel, PacketMessages.Message message, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            return this.SendMessage(viaChannel, message, message.Header.DestUserID, action);
        }

        public void SendMessage(bool viaChannel, PacketMessages.Message message, System.Collections.Generic.IEnumerable<string> userIDs, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            if (message == null || userIDs == null)
            {
                return;
            }
            PacketMessages.Message forwarded = this.channelMessage.ForwardPacket(message);
            if (forwarded == null)
            {
                return;
            }
            System.Collections.Generic.List<string> list = null;
            foreach (string item in userIDs)
            {
                try
                {
                    System.Net.IPEndPoint userAddress = this.userManager.GetUserAddress(item);
                    if (userAddress == null)
                    {
                        if (list == null)
                        {
                            list = new System.Collections.Generic.List<string>();
                        }
                        list.Add(item);
                    }
                    else
                    {
                        if (viaChannel)
                        {
                            ((ServerConnection.IRelayChannel)this.relayServer).Transmit(userAddress, forwarded, action);
                        }
                        else
                        {
                            this.relayServer.SendTo(userAddress, forwarded, action);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15450), ESBasic.Loggers.ErrorLevel.Standard);
                }
            }
            if (list != null)
            {
                this.OnUserOffline(message, list, false, action);
            }
        }

        public bool SendMessage(bool viaChannel, PacketMessages.Message message, System.Net.IPEndPoint address, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            bool result;
            try
            {
                PacketMessages.Message forwarded = this.channelMessage.ForwardPacket(message);
                if (forwarded == null)
                {
                    result = false;
                    return result;
                }
                if (viaChannel)
                {
                    result = ((ServerConnection.IRelayChannel)this.relayServer).Transmit(address, forwarded, action);
                    return result;
                }
                result = this.relayServer.SendTo(address, forwarded, action);
                return result;
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15450), ESBasic.Loggers.ErrorLevel.Standard);
            }
            result = false;
            return result;
        }

        public bool SendMessage(bool viaChannel, PacketMessages.Message message, string userID, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            bool result;
            try
            {
                PacketMessages.Message forwarded = this.channelMessage.ForwardPacket(message);
                if (forwarded == null)
                {
                    result = false;
                    return result;
                }
                System.Net.IPEndPoint userAddress = this.userManager.GetUserAddress(userID);
                if (userAddress == null)
                {
                    result = this.OnUserOffline(message, userID, false, action);
                    return result;
                }
                if (viaChannel)
                {
                    result = ((ServerConnection.IRelayChannel)this.relayServer).Transmit(userAddress, forwarded, action);
                    return result;
                }
                result = this.relayServer.SendTo(userAddress, forwarded, action);
                return result;
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15450), ESBasic.Loggers.ErrorLevel.Standard);
            }
            result = false;
            return result;
        }

        public bool SendWithRetry(PacketMessages.Message message, string userID, string token, int retryCount, bool option)
        {
            bool result;
            try
            {
                System.Net.IPEndPoint userAddress = this.userManager.GetUserAddress(userID);
                if (userAddress == null)
                {
                    result = this.OnUserOffline(message, userID, token, retryCount, option);
                    return result;
                }
                PacketMessages.Message forwarded = this.channelMessage.ForwardPacket(message);
                if (forwarded == null)
                {
                    result = false;
                    return result;
                }
                result = ((ServerConnection.IRelayChannel)this.relayServer).Transmit(userAddress, forwarded, token, retryCount, option);
                return result;
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15542), ESBasic.Loggers.ErrorLevel.Standard);
            }
            result = false;
            return result;
        }
    }
}
