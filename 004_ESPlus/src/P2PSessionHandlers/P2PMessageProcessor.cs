/*
 * Handles the server side of peer-to-peer session messages. CanProcess claims every type the
 * message-type room contains, and ProcessMessage picks a branch by comparing the header's
 * GetPriority value with each known type in turn. A logon records the sender's P2P address.
 * User-data and public-endpoint requests get a reply built by the contract factory, while invite
 * and UDP-helper messages go to the message sender and the method returns null. Every dependency
 * arrives through a setter, and all five must be set before the first message, because the fields
 * start null.
 */
using System;

namespace P2PSessionHandlers
{
    class P2PMessageProcessor : Sinks.ControllerBase
    {
        private Dispatch2.ContractFactory contractFactory;

        private ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom messageTypeRoom;

        private Messaging.Sending.IMessageSender messageSender;

        private SelneVex.Server.UserManagement.IUserManager userManager;

        private SelneVex.Server.UserManagement.IPlatformUserManager platformUserManager;

        protected ESBasic.Loggers.IAgileLogger logger;

        public void SetP2PSession(Dispatch2.ContractFactory a)
        {
            contractFactory = a;
        }

        public void SetMessageTypes(ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom a)
        {
            messageTypeRoom = a;
        }

        public void SetMessageChannel(Messaging.Sending.IMessageSender a)
        {
            messageSender = a;
        }

        public void SetUserManager(SelneVex.Server.UserManagement.IUserManager a)
        {
            userManager = a;
        }

        public void SetPlatformUserManager(SelneVex.Server.UserManagement.IPlatformUserManager a)
        {
            platformUserManager = a;
        }

        /// <summary>
        /// A null argument is ignored, so a logger set earlier is kept rather than cleared.
        /// </summary>
        public void SetLogger(ESBasic.Loggers.IAgileLogger a)
        {
            bool flag = a != null;
            if (flag)
            {
                logger = a;
            }
        }

        /// <summary>
        /// SetMessageTypes must have run first; with no room set, this call throws a
        /// NullReferenceException.
        /// </summary>
        public bool CanProcess(int a)
        {
            return messageTypeRoom.Contains(a);
        }

        /// <summary>
        /// Types are tested one after another and the first match wins; several branches return
        /// null as well as the no-match case, so a null result alone does not show which branch
        /// ran.
        /// </summary>
        public Messages.Message ProcessMessage(Messages.Message a)
        {
            bool flag = a.GetHeader().GetPriority() == messageTypeRoom.P2PLogon;
            if (flag)
            {
                ESPlus.Application.P2PSession.P2PLogonContract p2PLogonContract = contractFactory.ReadMessage<ESPlus.Application.P2PSession.P2PLogonContract>(a);
                // The address is stored under the sender's name before IsPublicIP is looked at, so
                // it is recorded whether or not the peer reports a public IP.
                userManager.SetP2PAddress(a.GetHeader().GetSenderName(), p2PLogonContract.P2PAddress);
                // When the peer reports a public IP, the sender's connected flag is set to true;
                // otherwise nothing more happens. Either way the result is null, so a logon gets
                // no reply.
                var result = p2PLogonContract!.IsPublicIP ? ((Func<Messages.Message>)delegate
                {
                    messageSender.SetIsConnected(p2PLogonContract.IsPublicIP);
                    return null;
                }

                )() : null;

                return result;
            }

            bool flag2 = a.GetHeader().GetPriority() == messageTypeRoom.ReqUserData;

            if (flag2)
            {
                ESPlus.Application.P2PSession.ReqUserDataContract reqUserDataContract =
                    contractFactory.ReadMessage<ESPlus.Application.P2PSession.ReqUserDataContract>(a);
                SelneVex.Server.UserManagement.UserData userData =
                    platformUserManager.GetUserData(reqUserDataContract.FriendID);
                // If GetUserData returns null, the device lookup is skipped and device is null
                // too, so an unknown friend and a friend with no device for that client type end
                // in the same case below.
                SelneVex.Server.UserManagement.LoginDeviceData device = userData == null ? null : userData.GetDevice(reqUserDataContract.ClientType);

                Messaging.Protocol.IClientMessage responseHeader =
                    contractFactory.EncryptPayload(a.GetHeader());
                // When device is null, a reply is still created, but with a null contract;
                // otherwise the contract echoes the friend ID and client type and adds that
                // device's P2P address.
                var result3 = contractFactory.CreateMessage<ESPlus.Application.P2PSession.ResUserDataContract>(
                    responseHeader,
                    device == null ? null : new ESPlus.Application.P2PSession.ResUserDataContract(reqUserDataContract.FriendID,
                        reqUserDataContract.ClientType, device.P2PAddress));

                return result3;
            }

            bool flag3 = a.GetHeader().GetPriority() == messageTypeRoom.InviteTcpP2P || a.GetHeader().GetPriority() == messageTypeRoom.InviteUdpP2P;
            if (flag3)
            {
                // Invite messages, TCP and UDP, are passed on unchanged and nothing is returned to
                // the sender.
                return ((Func<Messages.Message>)delegate
                {
                    messageSender.SendMessage(true, a, null, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    return null;
                })();
            }

            bool flag4 = a.GetHeader().GetPriority() == messageTypeRoom.GetMyPublicIPE;
            if (flag4)
            {
                Messaging.Protocol.IClientMessage responseHeader2 =
                    contractFactory.EncryptPayload(a.GetHeader());
                // The endpoint is found by the sender's login name, and its address text and port
                // become the two values of the response contract.
                System.Net.IPEndPoint userAddressByLoginID =
                    userManager.GetUserAddressByLoginID(a.GetHeader().GetSenderName());
                var result4 = contractFactory.CreateMessage<ESPlus.Application.P2PSession.PublicIPEResponseContract>(
                    responseHeader2,
                    new ESPlus.Application.P2PSession.PublicIPEResponseContract(
                        userAddressByLoginID.Address.ToString(), userAddressByLoginID.Port));

                return result4;
            }

            // This branch and the three Help4UDP branches after it pass the message on unchanged
            // with ActionTypeOnChannelIsBusy.Continue and return null, like the invite branch.
            bool flag5 = a.GetHeader().GetPriority() == messageTypeRoom.Help4UDP_FeedbackVacancy;
            if (flag5)
            {
                return ((Func<Messages.Message>)delegate
                {
                    messageSender.SendMessage(true, a, null, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    return null;
                })();
            }

            bool flag6 = a.GetHeader().GetPriority() == messageTypeRoom.Help4UDP_SynAck;
            if (flag6)
            {
                return ((Func<Messages.Message>)delegate
                {
                    messageSender.SendMessage(true, a, null, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    return null;
                })();
            }

            bool flag7 = a.GetHeader().GetPriority() == messageTypeRoom.Help4UDP_Exit;
            if (flag7)
            {
                return ((Func<Messages.Message>)delegate
                {
                    messageSender.SendMessage(true, a, null, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    return null;
                })();
            }

            bool flag8 = a.GetHeader().GetPriority() == messageTypeRoom.Help4UDP_PMTUTestAck;
            if (flag8)
            {
                return ((Func<Messages.Message>)delegate
                {
                    messageSender.SendMessage(true, a, null, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    return null;
                })();
            }

            // Reached when the header value matches none of the types checked above; nothing is
            // sent and no reply is returned.
            return null;
        }
    }
}
