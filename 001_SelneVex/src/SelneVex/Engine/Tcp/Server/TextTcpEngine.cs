/*
 * Receives text messages framed by start and end tokens on accepted TCP connections. Each
 * connection is a DelimitedReceiver whose buffer collects raw bytes across reads. After every
 * read, ServeOverLap pulls out each complete message, parses its header through the text contract
 * helper and hands a TextMessage on, leaving any partial tail in the buffer for the next read.
 * ReceiveFirstMessage posts the first read and each completed read posts the next.
 * TextContractHelper must be set before connections are created.
 */
using System;
using System.Net.Sockets;
using System.IO;

using SelneVex.Core;
using SelneVex.Engine.ContractStyle.Text;
using SelneVex.Server;
using ESBasic.ObjectManagement.Managers;
using ESBasic;

using DelimitedReading;


namespace SelneVex.Engine.Tcp.Server
{
    public class TextTcpEngine : BaseTcpEngine
    {

        static TextTcpEngine()
        {
            
        }

        /// <summary>
        /// Supplies the start and end tokens and header parsing; it is null until
        /// TextContractHelper is set.
        /// </summary>
        private ITextContractHelper _messageHelp;
        public TextTcpEngine(): base()
        {
           
        }

        public override ContractFormatStyle ContractFormatStyle
        {
            get { return ContractFormatStyle.Text; }
        }


        public ITextContractHelper TextContractHelper
        {
            get
            {
                return this._messageHelp;
            }
            set
            {
                this._messageHelp = value;
            }
        }

        internal override UserConnections.ConnectionKey CreateContextKey(NetworkStream stream, UserAddress userAddress)
        {
            // The byte source is bounded by MaxMessageSize and frames messages by the helper's
            // tokens; HandOverMessage is also handed to the receiver.
            ReceiveSource factory = new ReceiveSource(stream, this.MaxMessageSize, this._messageHelp.StartToken, this._messageHelp.EndToken, this._messageHelp);        
            return new DelimitedReceiver(factory, userAddress, this.HandOverMessage);
        }

        internal override void ReceiveFirstMessage(UserConnections.ConnectionKey key)
        {
            try
            {
                DelimitedReceiver textKey = (DelimitedReceiver)key;
                // Reads into the unfilled part of the buffer, starting after any bytes the
                // receiver already holds.
                textKey.NetStream.BeginRead(textKey.GetBuffer(), textKey.GetFilledLength(), textKey.GetFreeSpace(), new AsyncCallback(this.ServeOverLap), textKey);
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisposeUser(key.UserAddress, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    this.esfLogger.Log(ex, StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFIAZQBjAGUAaQB2AGUARgBpAHIAcwB0AE0AZQBzAHMAYQBnAGUA"), ESBasic.Loggers.ErrorLevel.High);
                }
            }
        }

        protected override void ServeOverLap(IAsyncResult ar)
        {
            DelimitedReceiver textKey = (DelimitedReceiver)ar.AsyncState;
            // A read that completes after the connection was torn down is ignored without calling
            // EndRead.
            if (textKey.NetStreamDisposed) return;
            
            try
            {
                int readLen = textKey.NetStream.EndRead(ar);
                if (readLen == 0)
                {
                    this.DisposeUser(textKey.UserAddress, DisconnectedType.NetworkInterrupted);
                    return;
                }

                // Marks the newly read bytes as filled so the delimiter search below includes
                // them.
                textKey.Advance(readLen);

                // Returns each complete message in turn, and null once only a partial message or
                // nothing is left; one read can carry several messages or none.
                string messageStr = textKey.ReadUntilDelimiter();
                while (messageStr != null)
                {
                    IMessageHeader header = this._messageHelp.ParseMessageHeader(messageStr);
                    // One unparsable header disconnects the user and drops every later message
                    // still in the buffer, because the method returns before the loop goes on.
                    if (header == null)
                    {
                        this.DisposeUser(textKey.UserAddress, DisconnectedType.InvalidMessage);
                        this.esfLogger.Log(StringHelpers.DecodeBase64Unicode("RQByAHIAbwByAE0AZQBzAHMAYQBnAGUA"), string.Format(StringHelpers.DecodeBase64Unicode("UwBvAHUAcgBjAGUAIABBAGQAZAByAGUAcwBzADoAewAwAH0AIAAsAE0AZQBzAHMAYQBnAGUASQBuAHYAYQBsAGkAZABUAHkAcABlADoAewAxAH0A"), textKey.UserAddress, MessageInvalidType.InvalidHeader), StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFMAZQByAHYAZQBPAHYAZQByAEwAYQBwAA=="), ESBasic.Loggers.ErrorLevel.Standard);
                        base.HandleInvalidMessage(textKey.UserAddress, textKey.GetBuffer());
                        return;
                    }

                    TextMessage msg = new TextMessage(header, messageStr, textKey.UserAddress);
                    this.HandOverMessage(textKey, msg);

                    messageStr = textKey.ReadUntilDelimiter();
                }

                if (!this.disposed && !textKey.NetStreamDisposed)
                {

                    // If no free space is left after all complete messages were taken out, a
                    // single message has outgrown the buffer. It is treated as oversize instead of
                    // posting a zero-length read.
                    if (textKey.IsFull())
                    {
                        DisposeUser(textKey.UserAddress, DisconnectedType.InvalidMessage);
                        this.esfLogger.Log(StringHelpers.DecodeBase64Unicode("RQByAHIAbwByAE0AZQBzAHMAYQBnAGUA"), string.Format(StringHelpers.DecodeBase64Unicode("UwBvAHUAcgBjAGUAIABBAGQAZAByAGUAcwBzADoAewAwAH0AIAAsAE0AZQBzAHMAYQBnAGUASQBuAHYAYQBsAGkAZABUAHkAcABlADoAewAxAH0A"), textKey.UserAddress, MessageInvalidType.MessageSizeOverflow), StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFMAZQByAHYAZQBPAHYAZQByAEwAYQBwAA=="), ESBasic.Loggers.ErrorLevel.Standard);
                        base.HandleInvalidMessage(textKey.UserAddress, textKey.GetBuffer());
                        return;
                    }


                    // Appends after any leftover partial message, so a message split across reads
                    // is completed in place.
                    textKey.NetStream.BeginRead(textKey.GetBuffer(), textKey.GetFilledLength(), textKey.GetFreeSpace(), new AsyncCallback(this.ServeOverLap), textKey);
                }
            }
            catch (Exception ex)
            {
                // Disconnect errors drop the user as interrupted; anything else, including an
                // exception thrown from HandOverMessage, is logged and drops the user as an
                // invalid message.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisposeUser(textKey.UserAddress, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    this.esfLogger.Log(ex, StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFMAZQByAHYAZQBPAHYAZQByAEwAYQBwAA=="), ESBasic.Loggers.ErrorLevel.High);
                    DisposeUser(textKey.UserAddress, DisconnectedType.InvalidMessage);
                }
            }
        }

    }
}
