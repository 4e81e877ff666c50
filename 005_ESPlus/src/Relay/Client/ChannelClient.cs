/*
 * Implements the client side of the basic server API. Most calls build a request through the
 * transport factory, stamped with the current user name and a type code from the message type
 * table. For request/response calls, the channel waits for a reply of the expected type, and the
 * transport turns that reply into a typed contract. The owner must set Transport, Channel and
 * MessageTypes before any call. SetUserName supplies the sender name. The raise methods let the
 * owner report a pushed-out or kicked-out disconnect to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using SelneVex;
using SelneVex.Passive;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Passive;
using MessageModels;
using Channels2;
using ChannelMessages;
using Contracts;
using Context;
using EmbeddedTextCodec;

namespace Relay.Client
{
    /// <summary>
    /// 客户端访问基础API的实现
    /// </summary>
    internal class ChannelClient : IBasicOutter
    {
        /// <summary>
        /// Kept private so outside code can only subscribe through AddDisconnectedHandler and
        /// RemoveDisconnectedHandler; both raise methods fire it before their reason-specific
        /// public event.
        /// </summary>
        private event CbGeneric Disconnected;
        public event CbGeneric BeingPushedOut;
        public event CbGeneric BeingKickedOut;

        /// <summary>
        /// Becomes true only in SetUserName; nothing in this class sets it back to false.
        /// </summary>
        private bool isIdentified;
        private string userName;
        private BasicMessageTypeRoom messageTypes;
        private MessageFactory transport;
        private MessageSender channel;

        internal void AddDisconnectedHandler(CbGeneric handler)
        {
            this.Disconnected += handler;
        }

        internal void RemoveDisconnectedHandler(CbGeneric handler)
        {
            this.Disconnected -= handler;
        }

        public bool IsIdentified
        {
            get { return this.isIdentified; }
        }

        /// <summary>
        /// Until this runs, userName is null, and every request built here passes that null as the
        /// sender.
        /// </summary>
        public void SetUserName(string userName)
        {
            this.userName = userName;
            this.isIdentified = true;
        }

        /// <summary>
        /// Every message type code comes from this object, so a request method called while it is
        /// null throws NullReferenceException.
        /// </summary>
        public BasicMessageTypeRoom MessageTypes
        {
            get { return this.messageTypes; }
            set { this.messageTypes = value; }
        }

        /// <summary>
        /// Write-only; like Channel, it is dereferenced by every request method and must be
        /// assigned by the owner first.
        /// </summary>
        public MessageFactory Transport
        {
            set { this.transport = value; }
        }

        public MessageSender Channel
        {
            set { this.channel = value; }
        }

        #region Basic

        /// <summary>
        /// 像服务器Ping，获取通信所需要的时间（以ms为单位）
        /// </summary>
        /// <returns></returns>
        public int Ping()
        {
            // Times the round trip with DateTime.Now around the request and its PingAck reply,
            // then truncates to whole milliseconds: 12.7 ms elapsed returns 12. The request uses
            // the PingByServer type code with no target id.
            DateTime start = DateTime.Now;
            Message req = this.transport.CreateRequest<EmptyContract>(this.userName, this.messageTypes.PingByServer, null);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.PingAck);
            TimeSpan ts = DateTime.Now - start;
            return (int)ts.TotalMilliseconds;
        }

        public int PingByServer(string clientId)
        {
            DateTime start = DateTime.Now;
            // The clientId goes into the request and DoRequestResponseByServer carries it, so the
            // measured time covers the relay through the server and back.
            Message req = this.transport.CreateRequest<EmptyContract>(this.userName, this.messageTypes.PingByServer, null, clientId);
            Message res = this.channel.DoRequestResponseByServer(req, this.messageTypes.PingAck);
            TimeSpan ts = DateTime.Now - start;
            return (int)ts.TotalMilliseconds;
        }

        public int PingByP2PChannel(string destID)
        {
            // Checks for a P2P channel to destID and throws InvalidOperationException rather than
            // sending without one.
            if (!this.channel.IsP2PChannelExist(destID))
            {
                throw new InvalidOperationException(string.Format("与客户{0}的P2P通道不存在!", destID));
            }

            DateTime start = DateTime.Now;
            Message req = this.transport.CreateRequest<EmptyContract>(this.userName, this.messageTypes.PingByP2PChannel, null, destID);
            // Sent with Discard if no P2P channel is found and Continue if the channel is busy.
            // The reply is then collected from the NAT client channel, matched by PingAck type and
            // this request's MessageID.
            this.channel.SendByP2PChannel(req, ActionTypeOnNoP2PChannel.Discard, false, destID, ActionTypeOnChannelIsBusy.Continue);
            Message res = this.channel.GetNatClientChannel().PickupResponse(this.messageTypes.PingAck, req.Header.MessageID);

            TimeSpan ts = DateTime.Now - start;
            int ms = (int)ts.TotalMilliseconds;
            return ms;
        }

        /// <summary>
        /// 获取服务器认为客户端在公网上的IPE
        /// </summary>
        /// <returns></returns>
        public IPEndPoint GetMyIPE()
        {
            Message req = this.transport.CreateRequest(this.userName, this.messageTypes.GetMyIPE);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.GetMyIPE);
            UserIpeResContract con = this.transport.ExtractResponse<UserIpeResContract>(res);
            // IPAddress.Parse throws FormatException if the trimmed text is still not a valid
            // address.
            IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(con.IP.Trim()), con.Port);//用.Trim()去除所有空格。很重要。很重要
            return ipe;
        }

        public IPEndPoint GetUserIPE(string id)
        {
            Message req = this.transport.CreateRequest<QueryIPEContract>(this.userName, this.messageTypes.GetUserIPE, new QueryIPEContract(id));
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.GetUserIPE);
            UserIpeResContract con1 = this.transport.ExtractResponse<UserIpeResContract>(res);
            // Only IP is tested; returning here avoids calling Trim on null.
            if (con1.IP == null)//传过来的是null时，我们要返回null。
            {
                return null;
            }

            IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(con1.IP.Trim()), con1.Port);//用.Trim()去除所有空格。很重要。很重要
            return ipe;
        }

        public List<string> GetAllOnlineUsers()
        {
            // The request has no contract body, and the reply's UserList is returned without
            // copying or filtering.
            Message req = this.transport.CreateRequest(this.userName, this.messageTypes.GetAllOnlineUsers);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.GetAllOnlineUsers);
            ResUsersContract con = this.transport.ExtractResponse<ResUsersContract>(res);
            return con.UserList;
        }

        public bool IsUserOnline(string id)
        {
            QueryOnlineContract con = new QueryOnlineContract(id);
            Message req = this.transport.CreateRequest<QueryOnlineContract>(this.userName, this.messageTypes.QueryOnline, con);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.QueryOnline);
            ResOnlineContract con1 = this.transport.ExtractResponse<ResOnlineContract>(res);
            return con1.Online;
        }

        public Dictionary<string, bool> IsUserOnline(List<string> idList)
        {
            // A null or empty list returns a new empty dictionary without any network round trip.
            if (idList == null || idList.Count == 0)
            {
                return new Dictionary<string, bool>();
            }
            else
            {
                Message req = this.transport.CreateRequest<List<string>>(this.userName, this.messageTypes.QueryOnlines, idList);
                Message res = this.channel.DoRequestResponse(req, this.messageTypes.QueryOnlines);
                // The reply body is deserialized straight into the id-to-online dictionary and
                // returned as is.
                Dictionary<string, bool> dict = this.transport.ExtractResponse<Dictionary<string, bool>>(res);
                return dict;
            }
        }

        /// <summary>
        /// 登录，此版本返回额外信息
        /// </summary>
        /// <param name="contract"></param>
        /// <param name="beforeLoginQueryResponse"></param>
        /// <returns></returns>
        public LogonFullResponse Logon(string contract, string beforeLoginQueryResponse)
        {
            // The request bundles the query response string, the contract string and the PublicKey
            // from the ClientContext singleton; the extracted ResLogonContract is returned as the
            // LogonFullResponse.
            ReqLogonContract con = new ReqLogonContract(beforeLoginQueryResponse, contract, ClientContext.GetInstance().PublicKey);
            Message req = this.transport.CreateRequest<ReqLogonContract>(this.userName, this.messageTypes.Logon, con);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.Logon);
            ResLogonContract response = this.transport.ExtractResponse<ResLogonContract>(res);
            return response;
        }

        public string BeforeLoginQuery(int queryType, string content)
        {
            // Sends the caller's query type and content, and returns only the Response text of the
            // reply.
            QueryBeforeLoginContract con = new QueryBeforeLoginContract() { Content = content, QueryType = queryType };
            Message req = this.transport.CreateRequest<QueryBeforeLoginContract>(this.userName, this.messageTypes.QueryBeforeLogin, con);
            Message res = this.channel.DoRequestResponse(req, this.messageTypes.QueryBeforeLogin);
            ResQueryBeforeLoginContract response = this.transport.ExtractResponse<ResQueryBeforeLoginContract>(res);
            return response.Response;
        }

        public void SendHeartBeatMessage()
        {
            // Fire-and-forget: the channel is asked to Continue if busy and no reply is awaited.
            // The embedded string 2714 and the trailing 0 are passed to CreateRequest as is.
            Message req = this.transport.CreateRequest<EmptyContract>(this.userName, this.messageTypes.HeartBeat, null, EmbeddedTextLoader.ReadEmbeddedString(2714), 0);
            this.channel.Send(req, false, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// 踢其他人掉线。此功能需要在服务器端激活。
        /// </summary>
        /// <param name="id"></param>
        public void KickOut(string id)
        {
            // Also one-way with no reply, so the caller learns nothing about whether the kick
            // succeeded. It passes the same embedded string 2714 as the heartbeat.
            KickOutContract con = new KickOutContract(id);
            Message req = this.transport.CreateRequest<KickOutContract>(this.userName, this.messageTypes.KickOut, con, EmbeddedTextLoader.ReadEmbeddedString(2714));
            this.channel.Send(req, false, ActionTypeOnChannelIsBusy.Continue);
        }

        #endregion

        #region 网络
        internal void RaisePushedOutEvents()
        {
            // Disconnected runs first so internal listeners react before BeingPushedOut handlers;
            // each null check skips an event with no subscribers.
            if (this.Disconnected != null)
            {
                this.Disconnected();
            }

            if (this.BeingPushedOut != null)
            {
                this.BeingPushedOut();
            }
        }

        internal void RaiseKickedOutEvents()
        {
            // Same order as the push-out case: Disconnected first, then BeingKickedOut, each only
            // if it has subscribers.
            if (this.Disconnected != null)
            {
                this.Disconnected();
            }

            if (this.BeingKickedOut != null)
            {
                this.BeingKickedOut();
            }
        }
        #endregion
    }
}
