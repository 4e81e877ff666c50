/*
 * Client-side contacts service that talks to one server address through injected collaborators, so
 * the four setters and Initialize must run before any request method, which dereference them.
 * Queries write a request, block in WaitForResponse for the reply of the same message type and
 * deserialize it. Broadcast sends without awaiting a reply, and BroadcastBlob serializes the
 * payload and sends it as numbered fragments. The three events are raised only through the
 * internal Raise/On methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Asynchronous;
using ESPlus.Serialization;
using ESPlus.Application;
using ESPlus.Application.Contacts;
using ESPlus.Application.Contacts.Passive;
using ChannelMessages;
using Channels2;
using ChannelSessions;

namespace ContactsBridge
{
    class ContactsService : IContactsOutter
    {
        public event CbGeneric<String> ContactsConnected;

        public event CbGeneric<String> ContactsOffline;

        public event CbGeneric<String, String, int, byte[],string> BroadcastReceived;

        private ContactsMessageTypeRoom messageType;
        public void SetMessageTypes(ContactsMessageTypeRoom value)
        {
            this.messageType = value;
        }

        private MessageFactory requestor;
        public void SetRequestInvoker(MessageFactory value)
        {
            this.requestor = value;
        }

        private MessageSender requestCollector;
        public void SetMessageSender(MessageSender value)
        {
            this.requestCollector = value;
        }

        private ConnectionTarget eServerProxy;
        public void SetConnection(ConnectionTarget value)
        {
            this.eServerProxy = value;
        }

        private bool isConnectedToEServer = false;
        public bool IsInitialized()
        {
            return isConnectedToEServer;
        }

        private string connectedESAddress;

        /// <summary>
        /// Per-instance counter bumped with Interlocked.Increment, so each BroadcastBlob call gets
        /// its own ID, even from concurrent callers, and all its fragments carry it.
        /// </summary>
        private int blobIndex;

        /// <summary>
        /// Performs no network call: it only stores the address used by every later Write and sets
        /// the flag IsInitialized reports.
        /// </summary>
        public void Initialize(string address)
        {
            this.connectedESAddress = address;
            this.isConnectedToEServer = true;
    
        }

        /// <summary>
        /// 当联系人上线时引发
        /// </summary>
        internal void RaiseContactsConnected(String userID)
        {
            // The loop body runs at most once because of the break, so this acts as a null check
            // that skips raising when nobody is subscribed.
            while (this.ContactsConnected != null)
            {
                this.ContactsConnected(userID);
                break;
            }
        }

        internal void RaiseContactsOffline(String userID)
        {
            while (this.ContactsOffline != null)
            {
                this.ContactsOffline(userID);
                break;
            }
        }

        internal void OnBroadcastReceived(String fromUserID, String groupID, int tag, byte[] blob, string messageID)
        { 
            while (this.BroadcastReceived != null)
            {
                this.BroadcastReceived(fromUserID, groupID, tag, blob, messageID);
                break;
            }
           
        }


        /// <summary>
        /// 获取所有在线联系人(Pe)
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllOnlineContacts()
        {
            return this.DoGetContacts(null, true);// 传入NULL，这样EServer就知道我想知道全部的在线联系人。
        }

        /// <summary>
        /// 只从本地获取所有在线联系人
        /// </summary>
        /// <returns></returns>
        public List<string> GetContacts()
        {
            return this.DoGetContacts(null, false);
        }

        /// <summary>
        /// The reply is matched by passing the same GetContracts message type to WaitForResponse,
        /// so the call blocks the current thread until that reply arrives.
        /// </summary>
        private List<string> DoGetContacts(String qFlag, bool invokeRemote)
        {
            var cReq = new ReqContactsContract(invokeRemote, qFlag);
            var result = this.requestor.Write(this.connectedESAddress, this.messageType.GetContracts, cReq);
            var resultMessage = this.requestCollector.WaitForResponse(result, this.messageType.GetContracts);
            var contractsResponse = this.requestor.CreateMessage<ResContactsContract>(resultMessage);
            return contractsResponse.UserList;
        }

        /// <summary>
        /// 获取群成员
        /// </summary>
        public Groupmates GetGroupMembers(string groupID)
        {
            string eServerToken;
          
                // The token is derived from the group ID and passed as the extra Write argument,
                // as in Broadcast and BroadcastBlob.
                eServerToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
   
            var hRequest = this.requestor.Write(this.connectedESAddress, this.messageType.GetGroupMembers, new GroupContract(groupID), eServerToken);

            var resultMessage = this.requestCollector.WaitForResponse(hRequest, this.messageType.GetGroupMembers);
            Groupmates response = this.requestor.CreateMessage<GroupmatesContract>(resultMessage);
            return response;
        }

        /// <summary>
        /// 向群成员广播消息
        /// </summary>
        public void Broadcast(String groupID,int tag, Byte[] blob, string messageID, SelneVex.ActionTypeOnChannelIsBusy busyAction)
        {
            BroadcastContract broadcastReq = new BroadcastContract(groupID, tag, blob, messageID, busyAction);

            String eServerToken;
     
                eServerToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var message = this.requestor.Write(this.connectedESAddress, this.messageType.BroadcastByServer, broadcastReq, eServerToken);
            // Unlike the query methods, nothing is awaited here, and the caller's busyAction is
            // passed on to the sender.
            this.requestCollector.SendMessage(message, true, busyAction);
        }


        public void BroadcastBlob(String groupID, int tag, Byte[] blob, string messageID, int maxBlockSize)
        {
            // Rejected before serializing, since a zero size would divide by zero in the block
            // count below.
            if (maxBlockSize <= 0)
            {
                throw new ArgumentException("maxBlockSize");
            }

            var dataContract = new BlobAndTagContract(blob, messageID);
            byte[] blobArray = CompactPropertySerializer.Default.Serialize(dataContract);
            int blobID = Interlocked.Increment(ref this.blobIndex);
            // Ceiling division: a 2500-byte serialized payload with maxBlockSize 1000 gives 2 plus
            // 1 for the 500-byte remainder, so 3 fragments.
            int blockCount = blobArray.Length / maxBlockSize;
            if (blobArray.Length % maxBlockSize > 0)
            {
                blockCount++;
            }

            String eServerToken;
          
                eServerToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);

            for (int sendIndex = 0; sendIndex < blockCount; sendIndex++)
            {
                // Checked before every fragment, so a connection lost partway throws after earlier
                // fragments were already sent.
                if (!this.requestCollector.Connected.Value)
                {
                    throw new Exception("Connect to the OCMServer failed!");
                }

                byte[] block = null;
                if (sendIndex < blockCount - 1)
                {
                    block = new byte[maxBlockSize];
                }
                else
                {
                    // The last block takes whatever remains: 2500 - 2 * 1000 = 500 bytes in the
                    // example above.
                    block = new byte[blobArray.Length - sendIndex * maxBlockSize];
                }

                Buffer.BlockCopy(blobArray, sendIndex * maxBlockSize, block, 0, block.Length);
                // Each fragment carries the shared blob ID, its index and a flag that is true only
                // on the final fragment.
                var req = new BlobFragmentContract(blobID, tag, sendIndex, block, sendIndex == blockCount - 1);

                var result = this.requestor.Write(this.connectedESAddress, this.messageType.BroadcastBlob, req, eServerToken);
                // Any failed send aborts the loop with the same exception as a lost connection.
                bool success = this.requestCollector.SendMessage(result, false, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                if (!success)
                {
                    throw new Exception("Connect to the OCMServer failed!");
                }
            }
         
        }

        public void BroadcastBlob(String groupID, int tag, Byte[] blob, string messageID, int maxBlockSize, ResultHandler callback, object state)
        {
            // Runs the blocking overload on the thread pool and returns at once, and the outcome
            // reaches the caller only through the callback.
            Task.Run(() => { GroupMessagingByBlob(groupID, tag, blob, messageID, maxBlockSize, callback, state); });


          
        }


        private void GroupMessagingByBlob(String groupID, int tag, Byte[] blob, string messageID, int maxBlockSize, ResultHandler callback, object state)
        {
            try
            {
                BroadcastBlob(groupID, tag, blob, messageID, maxBlockSize);
                if (callback != null)
                {
                    callback(true, state);
                }
            }
            catch (Exception)
            {
                if (callback != null)
                {
                    callback(false, state);
                }
            }
        }


    }
}
