	/*
	 * Builds outbound messages for one channel and hands them to a sender object, covering one-way
	 * sends, acknowledged sends, fragmented blob sends and queries that wait for a reply. Every
	 * path wraps the caller's bytes in a contract and builds a message through requestBuilder,
	 * using the stored target and a type code from messageTypes. The public send overloads funnel
	 * into two core routines: Send with a ChannelMode, and DoSendBlob for fragments. Each routine
	 * then picks a method on connection from the endpoint and channel mode. The messageTypes,
	 * requestBuilder and connection properties are all read by the send paths, so they must be set
	 * before any send.
	 */
	using System;
	using System.Threading;
	using ESBasic;
	using ESBasic.ObjectManagement.Managers;
	using SelneVex;
	using SelneVex.Passive;
	using ESPlus.Serialization;
	using ESPlus.Application;
	using ESPlus.Application.CustomizeInfo;
	using ESPlus.Application.CustomizeInfo.Passive;

	namespace Channels
	{
	    /// <summary>
	    /// Receive-side code can hand blob replies back through CacheBlob, which QueryBlob polls
	    /// while it waits.
	    /// </summary>
	    internal class OutboundChannel : ICustomizeOutter
	    {
	        #region Responses

	        /// <summary>
	        /// Received blob replies, keyed by message ID.
	        /// </summary>
	        private ObjectManager<int, byte[]> blobReplies = new ObjectManager<int, byte[]>();

	        /// <summary>
	        /// Stores a received blob reply.
	        /// </summary>
	        /// <param name="messageID"></param>
	        /// <param name="content"></param>
	        internal void CacheBlob(int messageID, byte[] content)
	        {   this.blobReplies.Add(messageID, content);
	        }

	        #endregion

	        #region Customize information

	        /// <summary>
	        /// Only set to true by SetTarget; nothing here resets it.
	        /// </summary>
	        private bool hasTarget = false;

	        /// <summary>
	        /// Have been customized.
	        /// </summary>
	        public bool HasTarget
	        {   get { return this.hasTarget; }
	        }

	        /// <summary>
	        /// Passed as the first argument to every CreateMessage call, so it is null in every
	        /// message built before SetTarget runs.
	        /// </summary>
	        private string target;

	        /// <summary>
	        /// Customize.
	        /// </summary>
	        public void SetTarget(string endPoint)
	        {   this.target = endPoint;

	            this.hasTarget = true;
	        }

	        /// <summary>
	        /// Supplies the message type codes: post, send, need-ack, ack, request, response and
	        /// the three blob types.
	        /// </summary>
	        private CustomizeMessageTypeRoom messageTypes;

	        /// <summary>
	        /// Customize message type room.
	        /// </summary>
	        public CustomizeMessageTypeRoom MessageTypes
	        {   get { return this.messageTypes; }
	            set { this.messageTypes = value; }
	        }

	        /// <summary>
	        /// Serialize service.
	        /// </summary>
	        public ChannelMessages.MessageFactory RequestBuilder
	        {   set { this.requestBuilder = value; }
	        }

	        private ChannelMessages.MessageFactory requestBuilder;

	        /// <summary>
	        /// Channel source.
	        /// </summary>
	        public Channels2.MessageSender Connection
	        {   set { this.connection = value; }
	        }

	        private Channels2.MessageSender connection;

	        /// <summary>
	        /// Shared counter behind the per-blob ID; only changed through Interlocked.Increment in
	        /// DoSendBlob.
	        /// </summary>
	        private int blobIDSeed = 0;

	        #endregion

	        #region Send normal

	        /// <summary>
	        /// Send message.
	        /// </summary>
	        public bool Send(string endPoint, int messageType, byte[] content, bool isPost, ActionTypeOnChannelIsBusy actionType)
	        {   return this.Send(endPoint, messageType, content, isPost, actionType, ChannelMode.P2PChannelFirst);
	        }

	        /// <summary>
	        /// Send message.
	        /// </summary>
	        /// <param name="endPoint">Null sends to the server.</param>
	        public bool Send(string endPoint, int messageType, byte[] content, bool isPost, ActionTypeOnChannelIsBusy actionType, ChannelMode channelMode)
	        {   if (endPoint == null)
	            {   endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
	            }

	            // The post and send type codes let the receiver tell how the message was sent,
	            // matching the isPost flag passed to the sender below.
	            int informationType;
	            if (isPost)
	            {   informationType = this.messageTypes.InformationByPost;
	            }
	            else
	            {   informationType = this.messageTypes.InformationBySend;
	            }
	            MessageModels.Message message = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, informationType, new BinaryInformationContract(messageType, content), endPoint);

	            // Both a null endpoint, already replaced above, and an endpoint equal to that same
	            // embedded string go through zFfcJEudPX, as does any endpoint under
	            // TransferByServer. For example, endPoint "A" with P2PChannelFirst falls through
	            // to connection.Send.
	            if (endPoint == EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714) || channelMode == ChannelMode.TransferByServer)
	            {   return this.connection.zFfcJEudPX(message, isPost, actionType);
	            }

	            // Any other mode, such as ByP2PChannel, skips this branch and uses the P2P-only
	            // path, which discards the message when no P2P channel exists.
	            if (channelMode == ChannelMode.P2PChannelFirst)
	            {   return this.connection.Send(message, isPost, actionType);
	            }

	            return this.connection.SendByP2PChannel(message, ActionTypeOnNoP2PChannel.Discard, isPost, endPoint, actionType);
	        }

	        /// <summary>
	        /// Send message only by p2p channel.
	        /// </summary>
	        public bool SendByP2PChannel(string endPoint, int messageType, byte[] content, ActionTypeOnNoP2PChannel actionTypeOnNoP2PChannel, bool isPost, ActionTypeOnChannelIsBusy actionType)
	        {   int informationType;
	            // Same type choice as in Send, but the message always goes by SendByP2PChannel,
	            // and the caller chooses what happens when no P2P channel exists.
	            if (isPost)
	            {   informationType = this.messageTypes.InformationByPost;
	            }
	            else
	            {   informationType = this.messageTypes.InformationBySend;
	            }
	            MessageModels.Message message = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, informationType, new BinaryInformationContract(messageType, content), endPoint);
	            // Unlike Send, a null endPoint is not replaced here, so it is passed as is both
	            // into the message and to the sender.
	            return this.connection.SendByP2PChannel(message, actionTypeOnNoP2PChannel, isPost, endPoint, actionType);
	        }

	        /// <summary>
	        /// TCP messaging by the server
	        /// </summary>
	        public void TransferByServer(string endPoint, int messageType, byte[] content)
	        {   BinaryInformationContract transfer = new BinaryInformationContract(messageType, content);
	            // Always tagged as a plain send and handed to O0kQbAwufG with a null second
	            // argument; no result is returned to the caller.
	            MessageModels.Message posting = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, this.messageTypes.InformationBySend, transfer, endPoint);
	            this.connection.O0kQbAwufG(posting, null);
	        }

			/// <summary>
			/// Send message that needs an ack.
			/// </summary>
			public void SendCertainly(string endPoint, int messageType, byte[] content)
			{	if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				// Tagged with the need-ack type, and the Ack type is passed so the sender can
				// match the reply.
				MessageModels.Message informationNeedAck = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, this.messageTypes.InformationNeedAck, new BinaryInformationContract(messageType, content), endPoint);
				this.connection.MIacz6Uirx(informationNeedAck, this.messageTypes.Ack);
			}

			/// <summary>
			/// Send message that needs an ack.
			/// </summary>
			/// <param name="resultHandler">Called with the outcome. Can be null.</param>
			public void SendCertainly(string endPoint, int messageType, byte[] content, ResultHandler resultHandler, object tag)
			{	if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				MessageModels.Message informationNeedAck = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, this.messageTypes.InformationNeedAck, new BinaryInformationContract(messageType, content), endPoint);
				// The handler and caller tag travel inside a CallbackState, which
				// OnSendCertainlyCompleted unpacks.
				this.connection.MIacz6Uirx(informationNeedAck, this.messageTypes.Ack, OnSendCertainlyCompleted, new CallbackState<ResultHandler>(resultHandler, tag));
			}

			/// <summary>
			/// Reports success as ex == null, so any exception from the sender reaches the handler
			/// only as false, and the response message is ignored.
			/// </summary>
			private void OnSendCertainlyCompleted(Exception ex, MessageModels.Message response, object tag)
			{	CallbackState<ResultHandler> state = (CallbackState<ResultHandler>)tag;

				if (state.Handler != null)
				{	state.Handler(ex == null, state.Tag);
				}
			}

			#endregion

			#region Send blob

			/// <summary>
			/// Send blob in fragments.
			/// </summary>
			/// <param name="observer">Can be null.</param>
			public void SendBlob(string endPoint, int messageType, byte[] content, int setting, IProgressObserver observer = null)
			{	this.SendBlob(endPoint, messageType, content, setting, ChannelMode.P2PChannelFirst, observer);
			}

			public void SendBlob(string endPoint, int messageType, byte[] content, int setting, ChannelMode channelMode, IProgressObserver observer = null)
			{	this.DoSendBlob(endPoint, messageType, content, setting, channelMode, this.messageTypes.BlobInformation, observer);
			}

			/// <summary>
			/// Send blob with a tag.
			/// </summary>
			internal void SendTaggedBlob(string endPoint, int messageType, byte[] blob, string blobTag, int setting, IProgressObserver observer)
			{	if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				// The blob and its tag are serialized together into a single byte array, which is
				// then fragmented like any other blob under the BlobByRapidEngine type.
				BlobAndTagContract contract = new BlobAndTagContract(blob, blobTag);
				byte[] content = CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(contract);
				this.DoSendBlob(endPoint, messageType, content, setting, ChannelMode.P2PChannelFirst, this.messageTypes.BlobByRapidEngine, observer);
			}

			/// <summary>
			/// Returns the message ID of the last fragment sent, or of the single empty fragment.
			/// QueryBlob uses that ID as the key for the reply.
			/// </summary>
			private int DoSendBlob(string endPoint, int messageType, byte[] content, int setting, ChannelMode channelMode, int blobType, IProgressObserver observer)
			{	if (setting <= 0)
				{	throw new ArgumentException(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8034));
				}

				if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				// Gives every fragment of this blob the same ID so the receiver can join them;
				// concurrent callers still get distinct values, the first being 1.
				int msb = Interlocked.Increment(ref this.blobIDSeed);

				// Null or empty content still sends one fragment, with index 0, null data and the
				// last flag set. It always goes through zFfcJEudPX as a send, whatever the
				// endpoint or channel mode.
				if (content == null || content.Length == 0)
				{	if (observer != null)
					{	observer.OnStart();
					}

					BlobFragmentContract fragmentWithoutContent = new BlobFragmentContract(msb, messageType, 0, null, true);
					MessageModels.Message posting = this.requestBuilder.CreateMessage<BlobFragmentContract>(this.target, blobType, fragmentWithoutContent, endPoint);
					bool suc = this.connection.zFfcJEudPX(posting, false, ActionTypeOnChannelIsBusy.Continue);
					if (!suc)
					{	if (observer != null)
						{	observer.OnDisrupted();
						}

						throw new Exception(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8128));
					}

					if (observer != null)
					{	observer.OnComplete();
					}

					return posting.Header.MessageID;
				}

				// Worked example: 2500 bytes with setting 1200 gives 2500 / 1200 = 2, and the
				// remainder of 100 makes it 3 messages.
				int messageCount = content.Length / setting;
				// A partial last fragment needs one more message.
				if (content.Length % setting > 0)
				{	++messageCount;
				}

				// Fragments go as posts only when the whole blob fits in one message; in the
				// 3-message example they go as sends.
				bool isPost = messageCount == 1;
				int lastMessageID = 0;

				if (observer != null)
				{	observer.OnStart();
				}

				// A send failure or a lost connection in the middle of the loop throws after
				// earlier fragments have already gone out, and no cleanup message is sent.
				for (int i = 0; i < messageCount; i++)
				{	bool? connected = this.connection.Connected;
					// The connection is checked before each fragment except in ByP2PChannel mode,
					// which can proceed without it.
					if (!connected.Value && channelMode != ChannelMode.ByP2PChannel)
					{	throw new Exception(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8194));
					}

					byte[] fragment;
					// All fragments but the last take exactly setting bytes; the last takes the
					// rest, for example 2500 - 2 * 1200 = 100.
					if (i < messageCount - 1)
					{	fragment = new byte[setting];
					}
					else
					{	fragment = new byte[content.Length - i * setting];
					}

					System.Buffer.BlockCopy(content, i * setting, fragment, 0, fragment.Length);

					// The last-fragment flag is true only for index messageCount - 1.
					BlobFragmentContract f = new BlobFragmentContract(msb, messageType, i, fragment, i == messageCount - 1);
					MessageModels.Message posting = this.requestBuilder.CreateMessage<BlobFragmentContract>(this.target, blobType, f, endPoint);
					lastMessageID = posting.Header.MessageID;

					bool suc;
					// Routing matches Send: the embedded endpoint string or TransferByServer uses
					// zFfcJEudPX, P2PChannelFirst uses connection.Send, and any other mode is
					// P2P-only with Discard.
					if (endPoint == EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714) || channelMode == ChannelMode.TransferByServer)
					{	suc = this.connection.zFfcJEudPX(posting, isPost, ActionTypeOnChannelIsBusy.Continue);
					}
					else if (channelMode == ChannelMode.P2PChannelFirst)
					{	suc = this.connection.Send(posting, isPost, ActionTypeOnChannelIsBusy.Continue);
					}
					else
					{	suc = this.connection.SendByP2PChannel(posting, ActionTypeOnNoP2PChannel.Discard, isPost, endPoint, ActionTypeOnChannelIsBusy.Continue);
					}

					if (!suc)
					{	if (observer != null)
						{	observer.OnDisrupted();
						}

						throw new Exception(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8128));
					}

					// Reports total and cumulative bytes; in the example these are 1200, 2400 and
					// then 2500.
					if (observer != null)
					{	observer.OnProgress((ulong)content.Length, (ulong)(i * setting + fragment.Length));
					}
				}

				if (observer != null)
				{	observer.OnComplete();
				}

				// After every fragment has been sent, this is the ID of the final fragment.
				return lastMessageID;
			}

			/// <summary>
			/// Query blob. Throws a TimeoutException if no reply arrives in the appointed period.
			/// </summary>
			public byte[] QueryBlob(int messageType, byte[] content)
			{	int msgID = this.DoSendBlob(null, messageType, content, 1200, ChannelMode.TransferByServer, this.messageTypes.BlobQuery, null);

				// Timestamp for the timeout check below, taken after the whole blob has been sent.
				DateTime time = DateTime.Now;

				// Polls every 5 ms for a reply cached under the returned message ID, then removes
				// that entry so it is handed back only once.
				while (true)
				{	if (this.blobReplies.Contains(msgID))
					{	byte[] reply = this.blobReplies.Get(msgID);
						this.blobReplies.Remove(msgID);
						return reply;
					}

					// The sleep comes before the elapsed-time check, so each pass waits at least 5
					// ms.
					System.Threading.Thread.Sleep(5);

					TimeSpan st = DateTime.Now - time;
					// The timeout limit is TimeoutSec from the object returned by uoEQUNZoNb, and
					// it is read again on each pass.
					if (st.TotalSeconds >= this.connection.uoEQUNZoNb().TimeoutSec)
					{	throw new TimeoutException(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(8280));
					}
				}
			}

			#endregion

			#region Query

			/// <summary>
			/// Blocks until receives response.
			/// </summary>
			public byte[] Query(string endPoint, int messageType, byte[] content)
			{	if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				// The Request type with the Response type passed below makes MIacz6Uirx the
				// blocking round trip; its returned message is the reply.
				MessageModels.Message informationNeedAck = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, this.messageTypes.Request, new BinaryInformationContract(messageType, content), endPoint);
				MessageModels.Message response = this.connection.MIacz6Uirx(informationNeedAck, this.messageTypes.Response);
				BinaryInformationContract reply = this.requestBuilder.ReadMessage<BinaryInformationContract>(response);
				// A reply that does not read as a BinaryInformationContract becomes a
				// HandingException built from the endpoint and message type.
				if (reply == null)
				{	string error = string.Format(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7778), endPoint, messageType);
					throw new HandingException(error);
				}

				byte[] replyContent = reply.Content;
				return replyContent;
			}

			/// <summary>
			/// Non-blocks query.
			/// </summary>
			/// <param name="resultHandler">Called with the error and the reply. Can be null.</param>
			public void Query(string endPoint, int messageType, byte[] content, CallbackHandler resultHandler, object tag)
			{	if (endPoint == null)
				{	endPoint = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714);
				}

				// Same request as the blocking Query, but the handler and tag are packed into a
				// CallbackState and the call does not return a result.
				MessageModels.Message informationNeedAck = this.requestBuilder.CreateMessage<BinaryInformationContract>(this.target, this.messageTypes.Request, new BinaryInformationContract(messageType, content), endPoint);
				this.connection.MIacz6Uirx(informationNeedAck, this.messageTypes.Response, OnQueryCompleted, new CallbackState<CallbackHandler>(resultHandler, tag));
			}

			/// <summary>
			/// When the sender reports no error but the reply cannot be read as a contract, an
			/// error is created here. The handler then gets that error with a null reply.
			/// </summary>
			private void OnQueryCompleted(Exception ex, MessageModels.Message response, object tag)
			{	CallbackState<CallbackHandler> state = (CallbackState<CallbackHandler>)tag;

				byte[] reply = null;

				if (ex == null)
				{	BinaryInformationContract bytes = this.requestBuilder.ReadMessage<BinaryInformationContract>(response);
					if (bytes == null)
					{	ex = new HandingException(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(7910));
					}
					else
					{	reply = bytes.Content;
					}
				}

				// A null handler means the outcome is dropped.
				if (state.Handler != null)
				{	state.Handler(ex, reply, state.Tag);
				}
			}

	        #endregion

	        #region Query / Send - byte[]

	        /// <summary>
	        /// Send message to the server.
	        /// </summary>
	        public void Send(int messageType, byte[] content)
	        {   this.Send(null, messageType, content);
	        }

	        /// <summary>
	        /// Send message.
	        /// </summary>
	        /// <param name="endPoint">Null sends to the server.</param>
	        public void Send(string endPoint, int messageType, byte[] content)
	        {   this.Send(endPoint, messageType, content, true, ActionTypeOnChannelIsBusy.Continue);
	        }

	        /// <summary>
	        /// Blocks until receives response.
	        /// </summary>
	        public byte[] Query(int messageType, byte[] content)
	        {   return this.Query(null, messageType, content);
	        }

	        #endregion
	    }
	}
