/*
 * Acts as the client-side contacts interface: it sends contact and group queries and broadcasts to
 * the server, and it raises events that other modules subscribe to. Before any query or broadcast,
 * the setters must supply the message type room, the message factory and the channel, and Start
 * must supply the server token. Each outgoing call builds a contract, wraps it with
 * interPeerService.CreateMessage using the stored token, and sends it through the channel. Large
 * payloads are serialized once and sent as numbered fragments, either on the calling thread or on
 * a pool thread that reports success through a callback.
 */
namespace ContactsPassiveHandlers
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using SelneVex;
    using ESPlus.Serialization;
    using ESPlus.Application;
    using ESPlus.Application.Contacts;
    using ESPlus.Application.Contacts.Passive;
    using Dispatch2;
    using Transport2;
    using Monitoring;

    /// <summary>
    /// Contacts模块与其他模块的交互的“外部接口”。
    /// </summary>
    internal class PassiveContactsHandler : IContactsOutter
    {
        /// <summary>
        /// Set only by Start and stamped as the sender token on every outgoing message.
        /// </summary>
        private string serverToken;
        /// <summary>
        /// Serial number shared by all fragments of one blob; Interlocked.Increment keeps it
        /// distinct when BroadcastBlob runs on several threads, and the first blob gets 1.
        /// </summary>
        private Int32 blobSN = 0;
        private bool started;

        private ContactsMessageTypeRoom contactsMessageTypeRoom;
        private ContractFactory interPeerService;
        private MessageChannel client;
        private ConnectionStatusReporter statusReporter;

        /// <summary>
        /// 某个用户进入Contacts频道
        /// </summary>
        public event ESBasic.CbGeneric<string, SelneVex.ClientType> ContactsDeviceConnected;

        /// <summary>
        /// 某个用户退出Contacts频道
        /// </summary>
        public event ESBasic.CbGeneric<string, SelneVex.ClientType> ContactsDeviceDisconnected;

        public event ESBasic.CbGeneric<string> ContactsOffline;

        /// <summary>
        /// 接收到广播。
        /// </summary>
        public event ESBasic.CbGeneric<string, SelneVex.ClientType, string, int, byte[], string> BroadcastReceived;

        public void SetMessageTypeRoom(ContactsMessageTypeRoom room)
        {
            this.contactsMessageTypeRoom = room;
        }

        public void SetTransport(ContractFactory factory)
        {
            this.interPeerService = factory;
        }

        public void SetChannel(MessageChannel channel)
        {
            this.client = channel;
        }

        public void SetRequestFormatter(ConnectionStatusReporter reporter)
        {
            this.statusReporter = reporter;
        }

        public bool IsStarted()
        {
            return this.started;
        }

        /// <summary>
        /// Does no validation or network work; it only records the token and flips the flag that
        /// IsStarted reports.
        /// </summary>
        public void Start(string token)
        {
            this.serverToken = token;
            this.started = true;
        }

        internal void RaiseDeviceConnected(string groupID, ClientType device)
        {
            // The delegate is copied to a local so a handler removed between the null check and
            // the call cannot cause a null invocation.
            var deviceConnected = this.ContactsDeviceConnected;
            if (deviceConnected == null)
                return;

            deviceConnected.Invoke(groupID, device);
        }

        /// <summary>
        /// The disconnect event fires whenever it has subscribers, while ContactsOffline fires only
        /// when removeRelatedData is true and carries just the group ID.
        /// </summary>
        internal void RaiseDeviceOffline(string groupID, ClientType device, bool removeRelatedData)
        {
            var deviceDisconnected = this.ContactsDeviceDisconnected;
            if (deviceDisconnected != null)
            {
                deviceDisconnected.Invoke(groupID, device);
            }

            if (removeRelatedData)
            {
                ContactsOffline?.Invoke(groupID);
            }
        }

        internal void RaiseBroadcastReceived(string groupID, ClientType device, string serverToken, int type, byte[] buffer, string requestID)
        {
            var broadcastReceived = this.BroadcastReceived;
            if (broadcastReceived != null)
            {
                broadcastReceived.Invoke(groupID, device, serverToken, type, buffer, requestID);
            }
        }

        /// <summary>
        /// Passes showIsBusy as true with no group filter; GetContacts below differs only by
        /// passing false.
        /// </summary>
        public List<string> GetAllOnlineContacts()
            => this.GetAllOnlineContacts(null, true);

        public List<string> GetContacts()
            => this.GetAllOnlineContacts(null, false);

        /// <summary>
        /// Performs a request/response round trip: the request contract goes out under the
        /// GetContracts message type, and the reply is read as ResContactsContract, whose UserList
        /// is returned as is.
        /// </summary>
        private List<string> GetAllOnlineContacts(string groupID, bool showIsBusy)
        {
            var contract = new ReqContactsContract(showIsBusy, groupID);

            var peerService = this.interPeerService;
            var sentData = peerService.CreateMessage(this.serverToken, this.contactsMessageTypeRoom.GetContracts, contract);
            var receivedData = this.client.Query(sentData, this.contactsMessageTypeRoom.GetContracts);
            var resContract = peerService.ReadMessage<ResContactsContract>(receivedData);

            return resContract.UserList;
        }

        public Groupmates GetGroupMembers(string groupID)
        {
            // The destination token is derived from the group ID and passed as an extra argument,
            // so the message can carry a target besides the local server token.
            var token = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var sentData = this.interPeerService.CreateMessage(this.serverToken, this.contactsMessageTypeRoom.GetGroupMembers, new GroupContract(groupID), token);
            var receivedData = this.client.Query(sentData, this.contactsMessageTypeRoom.GetGroupMembers);
            return this.interPeerService.ReadMessage<GroupmatesContract>(receivedData);
        }

        public void Broadcast(string groupID, int type, byte[] data, string requestID, ActionTypeOnChannelIsBusy actionType)
        {
            var contract = new BroadcastContract(groupID, type, data, requestID, actionType);
            var token = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var sentData = this.interPeerService.CreateMessage(this.serverToken,
                this.contactsMessageTypeRoom.BroadcastByServer, contract, token);
            // Unlike the fragment sends, this passes true and the caller's busy-channel action.
            this.client.SendToServer(sentData, true, actionType);
        }

        /// <summary>
        /// Each fragment is fragmentSize bytes except the last, which holds the rest. For a
        /// 2500-byte serialized buffer and a fragmentSize of 1000, 2500/1000 gives 2 plus 1 for the
        /// 500-byte remainder, so 3 fragments of 1000, 1000 and 500 bytes are sent, and only the
        /// third is flagged as last. An empty buffer would give 0 fragments and send nothing.
        /// </summary>
        public void BroadcastBlob(string groupID, int type, byte[] data, string requestID, int fragmentSize)
        {
            if (fragmentSize <= 0)
                throw new ArgumentException("fragmentSize <= 0");

            var atom = new BlobAndTagContract(data, requestID);
            var atomBuffer = CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(atom);
            // Incremented before any fragment is sent, so a blob that fails midway still uses up
            // its serial number.
            var serialNumber = Interlocked.Increment(ref this.blobSN);
            var totalNumber = atomBuffer.Length / fragmentSize;
            var hasRemainder = atomBuffer.Length % fragmentSize > 0;
            if (hasRemainder)
                totalNumber++;

            var token = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            for (var i = 0; i < totalNumber; i++)
            {
                // The connection is checked before every fragment; a drop throws ConnectionClosed
                // and leaves the remaining fragments unsent.
                bool? connected = this.client.Connected;
                if (!connected.Value)
                    throw new Exception(Resources.ConnectionClosed);

                byte[] segmentData;
                if (i < totalNumber - 1)
                {
                    segmentData = new byte[fragmentSize];
                }
                else
                {
                    segmentData = new byte[atomBuffer.Length - i * fragmentSize];
                }

                // The offset i * fragmentSize plus the segment length never goes past the buffer
                // end, because only the last segment is shortened.
                Buffer.BlockCopy(atomBuffer, i * fragmentSize, segmentData, 0, segmentData.Length);
                var fragmentContract = new BlobFragmentContract(serialNumber, type, i, segmentData, i == totalNumber - 1);
                var sentData = this.interPeerService.CreateMessage(this.serverToken,
                    this.contactsMessageTypeRoom.BroadcastBlob, fragmentContract, token);
                // Fragments use Continue as the busy-channel action, and a false return is treated
                // the same as a closed connection.
                var sentSucceeded = this.client.SendToServer(sentData, false, ActionTypeOnChannelIsBusy.Continue);
                if (!sentSucceeded)
                    throw new Exception(Resources.ConnectionClosed);
            }
        }

        /// <summary>
        /// Returns as soon as the task is queued; the outcome is reported only through handler, on
        /// a pool thread.
        /// </summary>
        public void BroadcastBlob(string groupID, int type, byte[] data, string requestID, int fragmentSize, ResultHandler handler, object userState)
        {
            Task.Run(() =>
            {
                this.BroadcastBlobAndNotify(groupID, type, data, requestID, fragmentSize, handler, userState);
            });
        }

        /// <summary>
        /// Any exception from the synchronous send is caught and reported as false; nothing is
        /// rethrown, and with a null handler a failure goes unnoticed.
        /// </summary>
        private void BroadcastBlobAndNotify(string groupID, int type, byte[] data, string requestID, int fragmentSize, ResultHandler handler, object userState)
        {
            try
            {
                this.BroadcastBlob(groupID, type, data, requestID, fragmentSize);
                if (handler != null)
                {
                    handler(true, userState);
                }
            }
            catch (Exception)
            {
                if (handler != null)
                {
                    handler(false, userState);
                }
            }
        }
    }
}
