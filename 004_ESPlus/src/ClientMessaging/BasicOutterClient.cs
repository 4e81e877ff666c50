/*
 * Implements IBasicOutter on the client. Basic requests (pings, address and device lookups, online
 * checks, logon, pre-login queries, heartbeats and kick-outs) become messages built by a
 * ContractFactory and sent over a MessageChannel. Most are blocking queries whose replies are read
 * back into typed contracts. Dispatcher, Channel and MessageType must be set before any request
 * method runs, because each request method dereferences them. SetUserName supplies the sender ID
 * stamped on every outgoing message. Push-out, kick-out and device-status events are raised by
 * other code through the internal Invoke and Raise methods, not by the request methods here.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using SelneVex;
using SelneVex.Passive;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Passive;
using Dispatch2;
using Monitoring;
using ResourceCipher;
using Routing;
using Security2;
using Transport2;

namespace ClientMessaging
{
    internal class BasicOutterClient : IBasicOutter
    {
        /// <summary>
        /// Internal subscribers, registered through AddPushOutCallback, are notified on both
        /// push-out and kick-out, always before the matching public event.
        /// </summary>
        private event CbGeneric pushOutCallbacks;
        public event CbGeneric BeingPushedOut;
        public event CbGeneric BeingKickedOut;
        public event CbGeneric<ClientType> MyDeviceOnline;
        public event CbGeneric<ClientType> MyDeviceOffline;

        private ConnectionStatusReporter statusReporter;
        private bool isLoggedOn;
        private string userID;
        private BasicMessageTypeRoom messageTypeRoom;
        private ContractFactory contractFactory;
        private MessageChannel channel;

        internal void AddPushOutCallback(CbGeneric callback)
        {
            pushOutCallbacks += callback;
        }

        internal void RemovePushOutCallback(CbGeneric callback)
        {
            pushOutCallbacks -= callback;
        }

        /// <summary>
        /// Internal callbacks run first, then BeingPushedOut. The null checks are needed because an
        /// event with no subscribers is null.
        /// </summary>
        internal void InvokePushOutCallbacks()
        {
            if (pushOutCallbacks != null)
            {
                pushOutCallbacks.Invoke();
            }

            if (BeingPushedOut != null)
            {
                BeingPushedOut.Invoke();
            }
        }

        /// <summary>
        /// Shares pushOutCallbacks with the push-out path, so internal subscribers get the same
        /// call for a kick-out as for a push-out. Only the public event raised afterwards differs.
        /// </summary>
        internal void InvokeKickOutCallbacks()
        {
            if (pushOutCallbacks != null)
            {
                pushOutCallbacks.Invoke();
            }

            if (BeingKickedOut != null)
            {
                BeingKickedOut.Invoke();
            }
        }

        /// <summary>
        /// Exactly one of the two events is considered per call. True raises MyDeviceOnline and
        /// returns early; false raises MyDeviceOffline.
        /// </summary>
        internal void RaiseDeviceStatusChanged(ClientType clientType, bool online)
        {
            if (online)
            {
                if (MyDeviceOnline != null)
                {
                    MyDeviceOnline.Invoke(clientType);
                }
                return;
            }

            if (MyDeviceOffline != null)
            {
                MyDeviceOffline.Invoke(clientType);
            }
        }

        public ConnectionStatusReporter StatusReporter
        {
            set
            {
                statusReporter = value;
            }
        }

        public bool IsLoggedOn
        {
            get
            {
                return isLoggedOn;
            }
        }

        /// <summary>
        /// The stored name becomes the sender ID on every message built below. isLoggedOn is set
        /// only here and is never cleared within this class.
        /// </summary>
        public void SetUserName(string userName)
        {
            userID = userName;
            isLoggedOn = true;
        }

        public BasicMessageTypeRoom MessageType
        {
            get
            {
                return messageTypeRoom;
            }
            set
            {
                messageTypeRoom = value;
            }
        }

        public ContractFactory Dispatcher
        {
            set
            {
                contractFactory = value;
            }
        }

        public MessageChannel Channel
        {
            set
            {
                channel = value;
            }
        }

        /// <summary>
        /// Elapsed wall-clock time covers building the message and the blocking Query, and the
        /// reply content is ignored. The cast truncates, so 12.7 ms is returned as 12.
        /// </summary>
        public int Ping()
        {
            DateTime start = DateTime.Now;
            var request = contractFactory.CreateMessage<InviteRequestContract>(userID, messageTypeRoom.PingByServer, null);
            var response = channel.Query(request, messageTypeRoom.PingAck);

            TimeSpan elapsed = DateTime.Now - start;
            return (int)elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Same timing as Ping, but the destination user is passed to the factory and
        /// QueryViaServer is used. The measured time therefore includes the relay through the
        /// server.
        /// </summary>
        public int PingUserViaServer(string destUserID)
        {
            DateTime start = DateTime.Now;
            var request = contractFactory.CreateMessage<InviteRequestContract>(userID, messageTypeRoom.PingByServer, null, destUserID);
            var response = channel.QueryViaServer(request, messageTypeRoom.PingAck);

            TimeSpan elapsed = DateTime.Now - start;
            return (int)elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Checks the P2P channel before starting the clock. A missing channel throws
        /// InvalidOperationException, and that check is never counted in the result.
        /// </summary>
        public int PingUserViaP2P(string destUserID)
        {
            DateTime start;
            if (!channel.IsP2PChannelExist(destUserID))
            {
                throw new InvalidOperationException(string.Format(StringTable.Get(9870), destUserID));
            }

            start = DateTime.Now;
            var request = contractFactory.CreateMessage<InviteRequestContract>(userID, messageTypeRoom.PingByP2PChannel, null, destUserID);
            // Sent with Discard as the no-channel action, so nothing falls back to the server
            // path. The call does not wait for a reply; the wait happens on the response queue
            // below.
            channel.SendByP2PChannel(request, ActionTypeOnNoP2PChannel.Discard, false, destUserID, ActionTypeOnChannelIsBusy.Continue);

            // The reply is picked up by PingAck type together with this request's MessageID, so it
            // is matched to this particular ping.
            var response = channel.GetResponseQueue().PickupResponse(messageTypeRoom.PingAck, request.GetHeader().MessageID);
            TimeSpan elapsed = DateTime.Now - start;
            return (int)elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Sends an empty request and expects a reply of the same message type. The IP is trimmed
        /// before IPAddress.Parse, which throws on text it cannot parse; unlike GetUserIPE, a null
        /// IP is not checked for here.
        /// </summary>
        public IPEndPoint GetMyIPE()
        {
            var request = contractFactory.SendEmpty(userID, messageTypeRoom.GetMyIPE);
            var response = channel.Query(request, messageTypeRoom.GetMyIPE);
            var contract = contractFactory.ReadMessage<UserIpeResContract>(response);
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(contract.IP.Trim()), contract.Port);
            return endPoint;
        }

        /// <summary>
        /// The server replies with integers, and each is cast to ClientType. An enum cast does not
        /// validate, so an unknown number passes through as an unnamed ClientType value.
        /// </summary>
        public List<ClientType> GetMyOnlineDevice()
        {
            var request = contractFactory.SendEmpty(userID, messageTypeRoom.GetMyOnlineDevice);
            var response = channel.Query(request, messageTypeRoom.GetMyOnlineDevice);
            var types = contractFactory.ReadMessage<List<int>>(response);
            List<ClientType> devices = new List<ClientType>();
            foreach (int type in types)
            {
                devices.Add((ClientType)type);
            }

            return devices;
        }

        public IPEndPoint GetUserIPE(string destUserID)
        {
            var request = contractFactory.CreateMessage<QueryIPEContract>(userID, messageTypeRoom.GetUserIPE, new QueryIPEContract(destUserID));
            var response = channel.Query(request, messageTypeRoom.GetUserIPE);
            var contract = contractFactory.ReadMessage<UserIpeResContract>(response);
            // A null IP in the reply yields null instead of an exception from parsing.
            if (contract.IP == null)
            {
                return null;
            }

            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(contract.IP.Trim()), contract.Port);
            return endPoint;
        }

        public List<string> GetAllOnlineUsers()
        {
            var request = contractFactory.SendEmpty(userID, messageTypeRoom.GetAllOnlineUsers);
            var response = channel.Query(request, messageTypeRoom.GetAllOnlineUsers);
            var contract = contractFactory.ReadMessage<ResUsersContract>(response);
            return contract.UserList;
        }

        public bool IsUserOnline(string destUserID)
        {
            QueryOnlineContract query = new QueryOnlineContract(destUserID);
            var request = contractFactory.CreateMessage<QueryOnlineContract>(userID, messageTypeRoom.QueryOnline, query);
            var response = channel.Query(request, messageTypeRoom.QueryOnline);
            var contract = contractFactory.ReadMessage<ResOnlineContract>(response);
            bool online = contract.Online;
            return online;
        }

        /// <summary>
        /// A null or empty list returns an empty dictionary at once, without sending anything.
        /// </summary>
        public Dictionary<string, bool> IsUserOnline(List<string> userIDs)
        {
            if (userIDs == null || userIDs.Count == 0)
            {
                return new Dictionary<string, bool>();
            }

            var request = contractFactory.CreateMessage<List<string>>(userID, messageTypeRoom.QueryOnlines, userIDs);
            var response = channel.Query(request, messageTypeRoom.QueryOnlines);
            var result = contractFactory.ReadMessage<Dictionary<string, bool>>(response);
            return result;
        }

        /// <summary>
        /// The request carries the system token, the password and the token from the
        /// CredentialProvider instance. This method does not call SetUserName or change isLoggedOn.
        /// </summary>
        public LogonFullResponse Logon(string systemToken, string logonPassword)
        {
            ReqLogonContract contract = new ReqLogonContract(systemToken, logonPassword, CredentialProvider.GetInstance().Token);
            var request = contractFactory.CreateMessage<ReqLogonContract>(userID, messageTypeRoom.Logon, contract);
            var response = channel.Query(request, messageTypeRoom.Logon);
            var result = contractFactory.ReadMessage<ResLogonContract>(response);

            // The reply contract is assigned directly to LogonFullResponse, so ResLogonContract
            // must be assignable to that type.
            LogonFullResponse fullResponse = result;
            return fullResponse;
        }

        /// <summary>
        /// Packs the numeric query type and content into one contract and returns only the reply's
        /// Response string.
        /// </summary>
        public string QueryBeforeLogin(int queryType, string content)
        {
            var contract = new QueryBeforeLoginContract()
            {
                Content = content,
                QueryType = queryType
            };

            var request = contractFactory.CreateMessage<QueryBeforeLoginContract>(userID, messageTypeRoom.QueryBeforeLogin, contract);
            var response = channel.Query(request, messageTypeRoom.QueryBeforeLogin);
            var result = contractFactory.ReadMessage<ResQueryBeforeLoginContract>(response);

            string answer = result.Response;
            return answer;
        }

        /// <summary>
        /// Fire-and-forget: Send is used instead of Query, so no reply is awaited. Continue is
        /// passed as the busy-channel action.
        /// </summary>
        public void SendHeartBeatMessage()
        {
            var message = contractFactory.CreateMessage<InviteRequestContract>(userID, messageTypeRoom.HeartBeat, null, StringTable.Get(2232), 0);
            channel.Send(message, false, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// The target user travels inside KickOutContract. It is sent fire-and-forget like the
        /// heartbeat, so the caller gets no confirmation that the kick-out took effect.
        /// </summary>
        public void KickOut(string targetUserID)
        {
            var message = contractFactory.CreateMessage<KickOutContract>(userID, messageTypeRoom.KickOut, new KickOutContract(targetUserID), StringTable.Get(2232));
            channel.Send(message, false, ActionTypeOnChannelIsBusy.Continue);
        }
    }
}
