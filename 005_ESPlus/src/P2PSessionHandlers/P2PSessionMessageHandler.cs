/*
 * Server-side dispatcher for P2P session messages, chosen by header message type. The setters
 * inject the type room, message factory, sender, user managers and logger, and all of them must
 * run before CanProcess or ProcessMessage is used. Public-endpoint and user-data requests get a
 * response built through the factory. A logon records the client's address and returns null. The
 * Help4UDP messages and InviteTcpP2P are forwarded unchanged to the header's DestUserID and also
 * return null.
 */
using System;
using System.Linq;
using ESBasic.Loggers;

using SelneVex.Server.UserManagement;
using SelneVex;
using ESPlus.Application.P2PSession;

namespace P2PSessionHandlers
{
    internal class P2PSessionMessageHandler : HandlerBase
    {
        private ChannelMessages.MessageFactory loginStub;

        private P2PSessionMessageTypeRoom typeRoom;
        private MessageSender messageSender;


        private IUserManager userManager;

        private IPlatformUserManager platformUserManager;

        protected ESBasic.Loggers.IAgileLogger logger;

        public void SetSessionChannel(ChannelMessages.MessageFactory factory)
        {
            this.loginStub = factory;
        }

        public void SetMessageTypes(P2PSessionMessageTypeRoom room)
        {
            this.typeRoom = room;
        }

        public void SetMessageSender(MessageSender sender)
        {
            this.messageSender = sender;
        }

        public void SetUserManager(IUserManager manager)
        {
            this.userManager = manager;
        }

        public void SetPlatformUserManager(IPlatformUserManager manager)
        {
            this.platformUserManager = manager;
        }

        /// <summary>
        /// A null logger is ignored, so any logger set earlier stays in place.
        /// </summary>
        public void SetLogger(ESBasic.Loggers.IAgileLogger agileLogger)
        {
            if (agileLogger != null)
            {
                this.logger = agileLogger;
            }
        }

        /// <summary>
        /// Acceptance depends only on the type room's membership test.
        /// </summary>
        public bool CanProcess(Int32 messageType)
        {
            return this.typeRoom.Contains(messageType);
        }

        public MessageModels.Message ProcessMessage(MessageModels.Message message)
        {
            if (message.Header.MessageType == this.typeRoom.GetMyPublicIPE)
            {
                var res = this.loginStub.CreateResponseHeader(message.Header);
                // The address the user manager holds for the sender, which supplies both the IP
                // text and the port of the reply.
                var iPEndPoint = this.userManager.GetUserAddress(message.Header.UserID);
                var ip = iPEndPoint.ToString();
                var iP = iPEndPoint.Address.ToString();
                if (!ip.StartsWith(iP))
                {
                    this.logger.LogWithTime(string.Format("客户端【{0}】 位于 【{1}】 发来请求公网IPE请求。返回：【{2}】", message.Header.UserID, ip, iP));
                }
                return this.loginStub.Response<PublicIPEResponseContract>(res, new PublicIPEResponseContract { IP = iP.Trim(), PublicPort = iPEndPoint.Port });

            }

            if (message.Header.MessageType == typeRoom.P2PLogon)
            {
                P2PLogonContract contract = this.loginStub.FetchBodyObject<P2PLogonContract>(message);
                // Stores the reported address before the flag is checked, so a non-public logon is
                // still recorded.
                this.userManager.SetP2PAddress(message.Header.UserID, contract.P2PAddress);
                if (contract.IsPublicIP)
                {
                    // Inside this branch the value passed is always true.
                    this.messageSender.IsGetLinkPublicP2P(contract.IsPublicIP);
                }
                return null;
            }
            if (message.Header.MessageType == typeRoom.ReqUserData)
            {
                ReqUserDataContract req = this.loginStub.FetchBodyObject<ReqUserDataContract>(message);
                UserData data = this.platformUserManager.GetUserData(req.FriendID);
                var responseHeader = this.loginStub.CreateResponseHeader(message.Header);

                // An unknown friend yields a response whose body is null. Otherwise UserID is the
                // requested ID and P2PAddress comes from platform data, while ClientType keeps its
                // default.
                return this.loginStub.Response<ResUserDataContract>(responseHeader, data == null ? null : new ResUserDataContract { UserID = req.FriendID, P2PAddress = data.P2PAddress });
            }

            // The same message object is relayed to DestUserID, and the branches below do the
            // same. Each passes true and Continue, which tells the sender what to do when the
            // channel is busy.
            if (message.Header.MessageType == this.typeRoom.Help4UDP_SynAck)
            {
                //服务端向客户端B发送漏洞位置
                this.messageSender.SendMessage(true, message, message.Header.DestUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                return null;
            }

            if (message.Header.MessageType == this.typeRoom.Help4UDP_FeedbackVacancy)
            {
                //客户端A向服务端发送填补漏洞进展反馈
                this.messageSender.SendMessage(true, message, message.Header.DestUserID,SelneVex.ActionTypeOnChannelIsBusy.Continue);

                return null;
            }

            // Lets the peer know the other endpoint is leaving the UDP hole-punching exchange.
            if (message.Header.MessageType == typeRoom.Help4UDP_Exit)
            {
                //端点A确认要退出
                this.messageSender.SendMessage(true, message, message.Header.DestUserID,SelneVex.ActionTypeOnChannelIsBusy.Continue);

                return null;
            }

            if (message.Header.MessageType == this.typeRoom.Help4UDP_PMTUTestAck)
            {
                this.messageSender.SendMessage(true, message, message.Header.DestUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                return null;
            }

            // Relays a TCP P2P invitation to the invited user.
            if (message.Header.MessageType == this.typeRoom.InviteTcpP2P)
            {
                this.messageSender.SendMessage(true, message, message.Header.DestUserID, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                return null;
            }
            // Message types that no branch matches are dropped silently, with null returned just
            // as for the relayed types.
            return null;
        }
    }
}
