/*
 * Receives length-prefixed binary messages on accepted TCP connections. Each read cycle first
 * fetches a fixed-size header into the connection's buffer and checks it through the stream
 * contract helper. It then reads the body the header announces and hands the resulting
 * StreamMessage on. ReceiveFirstMessage starts the cycle, and each completed read in ServeOverLap
 * posts exactly one next header read. The helper must be assigned through StreamContractHelper
 * before any connection is created, because the connection buffer and every read size come from
 * its header length.
 */
using System;
using System.Net.Sockets;
using System.IO;

using SelneVex.Core;
using SelneVex.Engine.ContractStyle.Stream;
using SelneVex.Server;
using ESBasic.ObjectManagement.Managers;

using HeaderedReading;


namespace SelneVex.Engine.Tcp.Server
{
    public class StreamTcpEngine : BaseTcpEngine
    {
        static StreamTcpEngine()
        {
        }

        /// <summary>
        /// Supplies the header length, start token and header parsing. It stays null until the
        /// write-only StreamContractHelper is set, and every method below dereferences it.
        /// </summary>
        private IStreamContractHelper _messageHelp;
        public StreamTcpEngine()
            : base()
        {

        }

        public override ContractFormatStyle ContractFormatStyle
        {
            get { return ContractFormatStyle.Stream; }
        }

        public IStreamContractHelper StreamContractHelper
        {
            set
            {
                this._messageHelp = value;
            }
        }

        internal override UserConnections.ConnectionKey CreateContextKey(NetworkStream stream, UserAddress address)
        {
            // Sizes the connection's buffer from the helper's header length and the base class
            // client buffer size; every header read below lands at offset 0 of this buffer.
            return new HeaderedClientConnection(stream, address, this._messageHelp.MessageHeaderLength, base._clientBufferSize);
        }

        internal override void ReceiveFirstMessage(UserConnections.ConnectionKey key)
        {
            try
            {
                HeaderedClientConnection streamContextKey = (HeaderedClientConnection)key;
                // Asks for exactly one header's worth of bytes; the read may complete with fewer,
                // which ReceiveMessage tops up before parsing.
                key.NetStream.BeginRead(streamContextKey.GetBuffer(), 0, this._messageHelp.MessageHeaderLength, new AsyncCallback(this.ServeOverLap), key);
            }
            catch (Exception ex)
            {
                // Socket and disposal errors drop the user as interrupted; any other exception is
                // only logged, and the connection is left with no read posted.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisposeUser(key.UserAddress, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    this.esfLogger.Log(ex, StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBSAGUAYwBlAGkAdgBlAEYAaQByAHMAdABNAGUAcwBzAGEAZwBlAA=="), ESBasic.Loggers.ErrorLevel.High);
                }
            }
        }

        /// <summary>
        /// Completes the pending header read, then blocks until the rest of the header and the
        /// whole body have arrived. Returns the message, or null once the user has already been
        /// disposed for a closed stream or an invalid header.
        /// </summary>
        private StreamMessage ReceiveMessage(IAsyncResult ar)
        {
            HeaderedClientConnection streamKey = (HeaderedClientConnection)ar.AsyncState;
            int count = streamKey.NetStream.EndRead(ar);
            // A zero-byte completion means the remote side closed its end.
            if (count == 0)
            {
                DisposeUser(streamKey.UserAddress, DisconnectedType.NetworkInterrupted);
                return null;
            }

            int parsedLen = this._messageHelp.MessageHeaderLength;
            int readBegin = parsedLen - count; //已经读了，但没解析的长度，也就是头的剩余长度为：messageHeaderLength - RecieveData_Length。
            // With a 16-byte header and 10 bytes delivered by EndRead, the call is given the 10
            // already held and the 6 still missing, so parsing at offset 0 sees a complete header.
            NetworkHelper.ReceiveData(streamKey.NetStream, streamKey.GetBuffer(), count, readBegin);

            //解析头
            IStreamMessageHeader messageHeader = this._messageHelp.ParseMessageHeader(streamKey.GetBuffer(), 0);
            // Rejects a missing header, a wrong start token, or a body that would push header plus
            // body past MaxMessageSize. With MaxMessageSize 1024 and a 16-byte header, a body
            // length of 1008 passes and 1009 fails.
            if (messageHeader == null || messageHeader.StartToken != this._messageHelp.MessageStartToken || messageHeader.MessageBodyLength > this.MaxMessageSize - parsedLen)
            {
                MessageInvalidType invalidType = MessageInvalidType.InvalidHeader;
                if (messageHeader != null)
                {
                    // Used only for the log entry: a header with the right token can only have
                    // failed the size test, otherwise the token itself was wrong.
                    invalidType = messageHeader.StartToken == this._messageHelp.MessageStartToken ? MessageInvalidType.MessageSizeOverflow : MessageInvalidType.InvalidToken;
                }
                DisposeUser(streamKey.UserAddress, DisconnectedType.InvalidMessage);
                this.esfLogger.Log(StringHelpers.DecodeBase64Unicode("RQByAHIAbwByAE0AZQBzAHMAYQBnAGUA"), string.Format(StringHelpers.DecodeBase64Unicode("UwBvAHUAcgBjAGUAIABBAGQAZAByAGUAcwBzADoAewAwAH0AIAAsAE0AZQBzAHMAYQBnAGUASQBuAHYAYQBsAGkAZABUAHkAcABlADoAewAxAH0A"), streamKey.UserAddress, invalidType), StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBFAG4AZABSAGUAYQBkAE8AbgBlAE0AZQBzAHMAYQBnAGUA"), ESBasic.Loggers.ErrorLevel.Standard);
                // Runs after the user is already disposed, and passes on the raw header bytes
                // still held in the connection buffer.
                base.HandleInvalidMessage(streamKey.UserAddress, streamKey.GetBuffer());
                return null;
            }

            //解析体
            byte[] messagebody = null;
            // A zero body length yields a message with a null body rather than an empty array.
            if (messageHeader.MessageBodyLength > 0)
            {
                // Blocks the callback thread until every body byte is in, and returns its own
                // array instead of using the connection buffer that the next header read reuses.
                messagebody = NetworkHelper.ReceiveData(streamKey.NetStream, messageHeader.MessageBodyLength);
            }

            StreamMessage msg = new StreamMessage(messageHeader, messagebody, 0, streamKey.UserAddress);
            return msg;
        }

        /// <summary>
        /// Completion callback for every header read. It turns the read into a message, dispatches
        /// it, and posts the next header read unless the engine or the stream has been disposed.
        /// </summary>
        protected override void ServeOverLap(IAsyncResult ar)
        {
            HeaderedClientConnection streamKey = (HeaderedClientConnection)ar.AsyncState;
            // A read that completes after the connection was torn down is ignored without calling
            // EndRead.
            if (streamKey.NetStreamDisposed) return;
            
            try
            {
                StreamMessage msg = this.ReceiveMessage(ar);
                if (msg == null)
                {
                    return;
                }

                // With the per-connection queue, the next header read is posted before the message
                // is queued, so receiving the next message overlaps handling of this one.
                if (this.AsynMessageQueueEnabled)
                {
                    streamKey.AsynMessageQueue.Prepare();

                    //继续读取数据
                    if (!this.disposed && !streamKey.NetStreamDisposed)
                    {
                        streamKey.NetStream.BeginRead(streamKey.GetBuffer(), 0, this._messageHelp.MessageHeaderLength, new AsyncCallback(this.ServeOverLap), streamKey);
                    }

                    streamKey.AsynMessageQueue.Enqueue(msg);
                }
                else
                {
                    //处理消息
                    this.HandOverMessage(streamKey, msg);

                    //继续读取数据
                    if (!this.disposed && !streamKey.NetStreamDisposed)
                    {
                        // Here the next read is posted only after HandOverMessage returns, so
                        // messages on one connection are handled one at a time in arrival order.
                        streamKey.NetStream.BeginRead(streamKey.GetBuffer(), 0, this._messageHelp.MessageHeaderLength, new AsyncCallback(this.ServeOverLap), streamKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike ReceiveFirstMessage, an unexpected exception here is logged and also
                // disconnects the user as an invalid message.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisposeUser(streamKey.UserAddress, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    this.esfLogger.Log(ex, StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBTAGUAcgB2AGUATwB2AGUAcgBMAGEAcAA="), ESBasic.Loggers.ErrorLevel.High);
                    DisposeUser(streamKey.UserAddress, DisconnectedType.InvalidMessage);
                }
            }
        }

    }
}
