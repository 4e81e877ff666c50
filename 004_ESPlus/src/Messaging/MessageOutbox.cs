/*
 * Turns custom information into messages and sends them to the server, to a peer-to-peer channel,
 * or as a request that waits for a reply. The message-type table, the message factory and the
 * channel are set through MessageTypes, Sender and Channel, and every send path reads them without
 * a null check, so all three must be set first. Small payloads travel as one
 * BinaryInformationContract. Blobs are split into BlobFragmentContract pieces that share one
 * number from an interlocked counter. Blob-query replies arrive through Attend, keyed by the
 * number SendBlobPrivate returns, and QueryBlob polls that store until the entry appears or the
 * timeout passes.
 */
using System;
using System.Net.Security;
using System.Threading;
using ESBasic;
using SelneVex;
using SelneVex.Passive;
using Dispatch2;
using Transport2;
using Callbacks;
using System.Runtime.CompilerServices;

namespace Messaging
{
    class MessageOutbox : ESPlus.Application.CustomizeInfo.Passive.ICustomizeOutter
    {
        /// <summary>
        /// Holds blob-query replies until QueryBlob reads them. Each key is the message ID of the
        /// last message a blob query sent, and QueryBlob removes the entry once it has read it.
        /// </summary>
        private ESBasic.ObjectManagement.Managers.ObjectManager<int, Byte[]> blobData = new ESBasic.ObjectManagement.Managers.ObjectManager<int, Byte[]>();

        /// <summary>
        /// The index must equal the value QueryBlob is polling for, or the stored bytes are never
        /// collected.
        /// </summary>
        internal void Attend(int index, Byte[] data)
        {
            this.blobData.Add(index, data);
        }

        /// <summary>
        /// Stays false until Initialize runs, and only the getter reads it.
        /// </summary>
        private bool willAddTransactionID = false;
        public bool WillAddTransactionID
        {
            get
            {
                return willAddTransactionID;
            }
        }

        private string tagForWillAddTransactionID;
        /// <summary>
        /// The tag set here is the first argument to every CreateMessage call in this class, so
        /// messages built before this runs carry a null tag.
        /// </summary>
        public void Initialize(string tag)
        {
            this.tagForWillAddTransactionID = tag;
            this.willAddTransactionID = true;
        }

        /// <summary>
        /// Supplies every message-type code used below, such as InformationBySend,
        /// InformationByPost, Ack and BlobQuery. It is null until MessageTypes is called.
        /// </summary>
        private ESPlus.Application.CustomizeInfo.CustomizeMessageTypeRoom room;
        public void MessageTypes(ESPlus.Application.CustomizeInfo.CustomizeMessageTypeRoom value)
        {
            room = value;
        }

        private ContractFactory contractFactory;
        public void Sender(ContractFactory value)
        {
            contractFactory = value;
        }

        private MessageChannel channel;
        public void Channel(MessageChannel value)
        {
            channel = value;
        }

        /// <summary>
        /// Uses P2PChannelFirst as the channel mode.
        /// </summary>
        public bool Send(string loginID, int informationType, Byte[] content, bool isPost, ActionTypeOnChannelIsBusy actionOnBusy)
        {
            return this.Send(loginID, informationType, content, isPost, actionOnBusy, ESPlus.Application.CustomizeInfo.Passive.ChannelMode.P2PChannelFirst);
        }


        public bool Send(string loginID, int informationType, Byte[] content, bool isPost, ActionTypeOnChannelIsBusy actionOnBusy, ESPlus.Application.CustomizeInfo.Passive.ChannelMode channelMode)
        {
            // A null target means the server, which also forces the SendToServer branch below.
            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }

            int code;
            // isPost picks the message code and is also passed on to the channel call.
            if (isPost)
            {
                code = this.room.InformationByPost;
            }
            else
            {
                code = this.room.InformationBySend;
            }

            ESPlus.Application.CustomizeInfo.BinaryInformationContract binaryContract = new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content);
            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, code, binaryContract, loginID);

            bool ret;
            // Routing: a server target or TransferByServer goes to SendToServer, and
            // P2PChannelFirst goes to channel.Send. Any other mode uses the peer channel only and
            // discards the message when no peer channel exists. For example, loginID "bob" with
            // P2PChannelFirst goes through channel.Send.
            if (loginID == GlobalConst.STR_SERVER_NAME || channelMode == ESPlus.Application.CustomizeInfo.Passive.ChannelMode.TransferByServer)
            {
                ret = this.channel.SendToServer(mc, isPost, actionOnBusy);
            }
            else if (channelMode == ESPlus.Application.CustomizeInfo.Passive.ChannelMode.P2PChannelFirst)
            {
                ret = this.channel.Send(mc, isPost, actionOnBusy);
            }
            else
            {
                ret = this.channel.SendByP2PChannel(mc, ActionTypeOnNoP2PChannel.Discard, isPost, loginID, actionOnBusy);
            }

            return ret;
        }


        /// <summary>
        /// Always sends through SendByP2PChannel, and the caller's actionTypeOnNoP2P decides what
        /// happens without a peer channel. Unlike Send, a null loginID is passed on unchanged and
        /// is not replaced with the server name.
        /// </summary>
        public bool SendWithoutP2P(string loginID, int informationType, Byte[] content, ActionTypeOnNoP2PChannel actionTypeOnNoP2P, bool isPost, ActionTypeOnChannelIsBusy actionOnBusy)
        {
            int code;
            if (isPost)
            {
                code = this.room.InformationByPost;
            }
            else
            {
                code = this.room.InformationBySend;
            }

            ESPlus.Application.CustomizeInfo.BinaryInformationContract binaryContract = new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content);
            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, code, binaryContract, loginID);

            bool ret;           
            ret = this.channel.SendByP2PChannel(mc, actionTypeOnNoP2P, isPost, loginID, actionOnBusy);

            return ret;
        }

        /// <summary>
        /// Always uses the InformationBySend code. The SendToServer result is ignored, so a failed
        /// send is not reported to the caller.
        /// </summary>
        public void TransferByServer(string loginID, int informationType, Byte[] content)
        {
            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, this.room.InformationBySend,
                new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content), loginID);
            // Always sent through the server, as a send rather than a post.
            this.channel.SendToServer(mc, false, ActionTypeOnChannelIsBusy.Continue);
        }


        /// <summary>
        /// Sends with the InformationNeedAck code and waits in channel.Query for an Ack-type reply.
        /// The reply message itself is dropped.
        /// </summary>
        public void SendCertainly(string loginID, int informationType, Byte[] content)
        {
            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }

            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, this.room.InformationNeedAck,
               new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content), loginID);
            this.channel.Query(mc, this.room.Ack);

        }

        /// <summary>
        /// Same as the overload above, but the callback gets the handler and tag wrapped together
        /// in a CallbackState.
        /// </summary>
        public void SendCertainly(string loginID, int informationType, Byte[] content, ESPlus.Application.ResultHandler handler, object tag)
        {
            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }

            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, this.room.InformationNeedAck,
                new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content), loginID);
            this.channel.Query(mc, this.room.Ack, new CompletionCallback(this.OnSendClientAssistantInformationResult), new ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.ResultHandler>(handler, tag));

        }

        /// <summary>
        /// Success means only that ex is null, and the reply message is not inspected. The tag must
        /// be the CallbackState&lt;ResultHandler&gt; built in SendCertainly, or the cast throws.
        /// </summary>
        private void OnSendClientAssistantInformationResult(Exception ex, Messages.Message cmc, object tag)
        {
            ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.ResultHandler> state = (ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.ResultHandler>)tag;
            if (state.Handler != null)
            {
                state.Handler(ex == null, state.Tag);
            }
        }


        /// <summary>
        /// Uses the BlobInformation code and drops the message ID that SendBlobPrivate returns.
        /// </summary>
        public void SendBlob(string loginID, int informationType, Byte[] content, int fragmentSize, SelneVex.IProgressObserver observer = null)
        {
            this.SendBlobPrivate(loginID, informationType, content, fragmentSize, this.room.BlobInformation, observer);
        }

        /// <summary>
        /// Shared by SendBlobPrivate and SendBlobAndTagToClient. Interlocked.Increment gives each
        /// call its own value even when sends run concurrently.
        /// </summary>
        private int SondBlobWithTransID = 0;
        /// <summary>
        /// Returns the header message ID of the last message sent, not the counter value. QueryBlob
        /// relies on this ID as its lookup key.
        /// </summary>
        private int SendBlobPrivate(string loginID, int informationType, Byte[] content, int fragmentSize, int realInformationType, SelneVex.IProgressObserver observer)
        {
            // This check runs before the counter is incremented, so a rejected call uses no
            // number.
            if (fragmentSize <= 0)
            {
                throw new ArgumentException("FragmentSize must be greater than 0.");
            }

            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }

            // Every fragment of this blob carries this same number.
            int trans = Interlocked.Increment(ref this.SondBlobWithTransID);

            bool isOK;
            // Null or empty content is sent as one final fragment with index 0 and a null payload.
            // The observer then sees OnStart and OnComplete with no OnProgress call.
            if (content == null || content.Length == 0)
            {
                if (observer != null)
                {
                    observer.OnStart();
                }

                ESPlus.Application.BlobFragmentContract blobFragmentContract = new ESPlus.Application.BlobFragmentContract(trans, informationType, 0, null, true);
                Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.BlobFragmentContract>(tagForWillAddTransactionID, realInformationType, blobFragmentContract, loginID);

                isOK = this.channel.SendToServer(mc, false, ActionTypeOnChannelIsBusy.Continue);
                if (!isOK)
                {
                    if (observer != null)
                    {
                        observer.OnDisrupted();
                    }
                    throw new Exception(GlobalConst.STR_SENDING_FAILED);
                }

                if (observer != null)
                {
                    observer.OnComplete();
                }

                // For an empty blob, the only message's ID is the result.
                return mc.GetHeader().MessageID;
            }

            // Rounds the fragment count up. For example, 2500 bytes with fragmentSize 1200 gives 2
            // full fragments plus a remainder of 100, so 3 fragments.
            int fragmentAmount = content.Length / fragmentSize;
            if (content.Length % fragmentSize > 0)
            {
                fragmentAmount++;
            }

            // A single-fragment blob is posted, while a multi-fragment blob is sent with isPost
            // false.
            bool isPost = fragmentAmount == 1;
            int messageID = 0;

            if (observer != null)
            {
                observer.OnStart();
            }

            for (int i = 0; i < fragmentAmount; i++)
            {
                // Connected is a bool?, so .Value throws InvalidOperationException when it is
                // null. When the channel is down, this throw happens without calling
                // observer.OnDisrupted.
                bool? conn = this.channel.Connected;
                if (!conn.Value)
                {
                    throw new Exception(GlobalConst.STR_SENDING_FAILED);
                }

                Byte[] fragment;
                // The last fragment takes whatever remains. With 2500 bytes and size 1200, i is 2
                // and the fragment holds 2500 - 2400 = 100 bytes.
                if (i == fragmentAmount - 1)
                {
                    fragment = new byte[content.Length - i * fragmentSize];
                }
                else
                {
                    fragment = new byte[fragmentSize];
                }

                Buffer.BlockCopy(content, i * fragmentSize, fragment, 0, fragment.Length);


                // The last-fragment flag is true only at the final index.
                ESPlus.Application.BlobFragmentContract contract = new ESPlus.Application.BlobFragmentContract(trans, informationType, i, fragment, i == fragmentAmount - 1);
                Messages.Message fragmentMc = this.contractFactory.CreateMessage<ESPlus.Application.BlobFragmentContract>(tagForWillAddTransactionID, realInformationType, contract, loginID);
                // This value is overwritten on each pass, so it ends as the ID of the last
                // fragment.
                messageID = fragmentMc.GetHeader().MessageID;
                // Every fragment goes through the server whatever loginID names. Any failure stops
                // the loop, and earlier fragments stay sent.
                isOK = this.channel.SendToServer(fragmentMc, isPost, ActionTypeOnChannelIsBusy.Continue);
                if (!isOK)
                {
                    if (observer != null)
                    {
                        observer.OnDisrupted();
                    }
                    throw new Exception(GlobalConst.STR_SENDING_FAILED);
                }

                if (observer != null)
                {
                    // Reports the total size and the bytes sent so far. In the 2500-byte example,
                    // the second fragment reports 1200 + 1200 = 2400.
                    observer.OnProgress((UInt64)content.Length, (UInt64)(i * fragmentSize + fragment.Length));
                }
            }

            if (observer != null)
            {
                observer.OnComplete();
            }

            return messageID;
        }

        /// <summary>
        /// Serializes the blob and tag into one byte array, then fragments those bytes. needEcho
        /// only changes the message code.
        /// </summary>
        internal void SendBlobAndTag(string loginID, int informationType, Byte[] blob, string tag, int fragmentSize, bool needEcho, IProgressObserver observer)
        {
            if (loginID == null) loginID = GlobalConst.STR_SERVER_NAME;
            ESPlus.Application.BlobAndTagContract btc = new ESPlus.Application.BlobAndTagContract(blob, tag);
            Byte[] content = ESPlus.Serialization.CompactPropertySerializer.Default.Serialize<ESPlus.Application.BlobAndTagContract>(btc);
            int code;
            if (needEcho)
            {
                code = this.room.BlobByRapidEngineNeedEcho;
            }
            else
            {
                code = this.room.BlobByRapidEngine;
            }

            this.SendBlobPrivate(loginID, informationType, content, fragmentSize, code, observer);
        }

        /// <summary>
        /// A null loginID returns silently. The serialized content goes as one final fragment with
        /// no size limit, trying the peer channel first.
        /// </summary>
        internal void SendBlobAndTagToClient(string loginID, ClientType clientType, int informationType, byte[] blob, string tag)
        {
            if (loginID == null) return;
            string realID = loginID;
            realID = MSideHelper.ConstructLoginID(loginID, clientType);

            ESPlus.Application.BlobAndTagContract btc = new ESPlus.Application.BlobAndTagContract(blob, tag);
            Byte[] content = ESPlus.Serialization.CompactPropertySerializer.Default.Serialize<ESPlus.Application.BlobAndTagContract>(btc);

            int trans = Interlocked.Increment(ref this.SondBlobWithTransID);
            ESPlus.Application.BlobFragmentContract contract = new ESPlus.Application.BlobFragmentContract(trans, informationType, 0, content, true);
            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.BlobFragmentContract>(tagForWillAddTransactionID, this.room.BlobByRapidEngine, contract, realID);

            bool isOK = this.channel.SendByP2PChannel(mc, ActionTypeOnNoP2PChannel.Discard, true, realID, ActionTypeOnChannelIsBusy.Continue);
            // If the peer send fails, the same contract and transaction number go to the server
            // under BlobByRapidEngineToSpecialDevice. The result of that fallback send is not
            // checked.
            if (!isOK)
            {
                Messages.Message serverMc = this.contractFactory.CreateMessage<ESPlus.Application.BlobFragmentContract>(tagForWillAddTransactionID, this.room.BlobByRapidEngineToSpecialDevice, contract, realID);
                this.channel.SendToServer(serverMc, true, ActionTypeOnChannelIsBusy.Continue);
            }
        }

        /// <summary>
        /// A null target becomes the server inside Send, so this posts to the server with
        /// ActionTypeOnChannelIsBusy.Continue.
        /// </summary>
        public void Send(int informationType, Byte[] content)
        {
            this.Send(null, informationType, content);
        }


        public void Send(string loginID, int informationType, Byte[] content)
        {
            this.Send(loginID, informationType, content, true, ActionTypeOnChannelIsBusy.Continue);
        }


        /// <summary>
        /// Always addressed to the server, because the null loginID is replaced in RequestContent.
        /// </summary>
        public Byte[] Query(int informationType, Byte[] content)
        {
            return this.RequestContent(null, informationType, content);
        }



        public Byte[] RequestContent(string loginID, int informationType, Byte[] content)
        {

            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }

            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, this.room.Request,
                new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content), loginID);

            // channel.Query waits for a Response-type reply. If the reply does not decode to a
            // contract, the exception below names loginID and informationType.
            Messages.Message back = this.channel.Query(mc, this.room.Response);
            ESPlus.Application.CustomizeInfo.BinaryInformationContract resultBc = this.contractFactory.ReadMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(back);
            if (resultBc == null)
            {
                throw new ESPlus.Application.CustomizeInfo.HandingException(string.Format(GlobalConst.STR_RECEIVED_NO_RESPONSE_CONTTACT, loginID, informationType));
            }

            return resultBc.Content;

        }


        /// <summary>
        /// Non-blocking form of RequestContent. The result reaches the handler through
        /// OnQueryClientAssistantInformationResult.
        /// </summary>
        public void RequestAsync(string loginID, int informationType, Byte[] content, ESPlus.Application.CallbackHandler handler, object tag)
        {
            if (loginID == null)
            {
                loginID = GlobalConst.STR_SERVER_NAME;
            }
            Messages.Message mc = this.contractFactory.CreateMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(tagForWillAddTransactionID, this.room.Request,
                new ESPlus.Application.CustomizeInfo.BinaryInformationContract(informationType, content), loginID);

            this.channel.Query(mc, this.room.Response, new CompletionCallback(this.OnQueryClientAssistantInformationResult), new ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.CallbackHandler>(handler, tag));
        }

        private void OnQueryClientAssistantInformationResult(Exception ex, Messages.Message backMc, object tag)
        {
            ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.CallbackHandler> state = (ESPlus.Application.CustomizeInfo.CallbackState<ESPlus.Application.CallbackHandler>)tag;
            byte[] content = null;
            // The reply is decoded only when there is no transport error. A failed decode becomes
            // a HandingException, and on any error the handler gets null content.
            if (ex == null)
            {

                ESPlus.Application.CustomizeInfo.BinaryInformationContract resultBc = this.contractFactory.ReadMessage<ESPlus.Application.CustomizeInfo.BinaryInformationContract>(backMc);
                if (resultBc == null)
                {
                    ex = new ESPlus.Application.CustomizeInfo.HandingException(GlobalConst.STR_RECEIVED_NO_RESPONSE_CONTTACT);
                }
                else
                {
                    content = resultBc.Content;
                }
            }

            if (state.Handler != null)
            {
                state.Handler(ex, content, state.Tag);
            }
        }


        /// <summary>
        /// Sends the query blob to the server in 1200-byte fragments under BlobQuery. It then polls
        /// blobData every 5 ms for an entry keyed by the returned message ID, which Attend must
        /// fill.
        /// </summary>
        public Byte[] QueryBlob(int informationType, Byte[] content)
        {
            int trans = this.SendBlobPrivate(null, informationType, content, 1200, this.room.BlobQuery, null);
            DateTime ddt = DateTime.Now;

            while (true)
            {
                // Removing the entry after reading it keeps the store from growing and stops a
                // later query from seeing stale data.
                if (this.blobData.Contains(trans))
                {
                    Byte[] newBlob = this.blobData.Get(trans);
                    this.blobData.Remove(trans);
                    return newBlob;
                }

                Thread.Sleep(5);

                var ts = DateTime.Now - ddt;

                // The limit comes from the response queue's TimeoutSec. With a value of 30,
                // polling stops and throws once 30 seconds have passed since the send finished.
                if (ts.TotalSeconds >= this.channel.GetResponseQueue().TimeoutSec)
                {
                    throw new TimeoutException("try to get blob from engine, but timeout.");
                }
            }
        }

     
    }
}
