/*
 * Splits incoming traffic into messages and carries fixed-layout binary fragments. BinaryGram
 * views a slice of a byte array: a 12-byte header, with an 8-byte id and a type byte, then a
 * payload. Parse builds one over a received buffer, and ToStream writes one back into an outgoing
 * buffer. UdpMessageReceiver handles one datagram per call. TextStreamReceiver fills a delimited
 * buffer from a NetworkStream until a whole text message appears. Either way it checks the message
 * and returns a ReceivedMessage that holds the message or an invalid-type code; TcpConnection
 * opens the socket whose stream such readers consume.
 */
using DelimitedReading;
using MessageReceiving;
using System;
using System.Collections.Generic;

namespace GramProtocol
{
    internal class BinaryGram : BaseMessage
    {
        /// <summary>
        /// Fixed header size used by BodyTotalLength, ToStream and Parse; the payload always starts
        /// this many bytes after the gram's start.
        /// </summary>
        public static int HeaderLength = 12;

        private ulong gramId;

        /// <summary>
        /// Backing array, which may hold more than this gram; offset and length pick out the
        /// payload slice inside it.
        /// </summary>
        private byte[] data;

        private int length = 0;

        private int offset = 0;

        private FragmentKind gramType = FragmentKind.First;

        public BinaryGram(ulong gramID, byte[] _data, int _offset, int len, FragmentKind type)
        {
            gramId = gramID;
            data = _data;
            offset = _offset;
            length = len;
            gramType = type;
        }

        public int GetPayloadOffset()
        {
            return offset;
        }

        /// <summary>
        /// Serialized size: with a payload length of 88 this yields 100.
        /// </summary>
        public int BodyTotalLength
        {
            get
            {
                return length + HeaderLength;
            }
        }

        public ulong GetGramId()
        {
            return gramId;
        }

        public FragmentKind GetGramType()
        {
            return gramType;
        }

        public void SetGramType(FragmentKind type)
        {
            gramType = type;
        }

        /// <summary>
        /// Returns the whole backing array, not the slice; pair it with GetPayloadOffset and
        /// GetPayloadLength to find the payload.
        /// </summary>
        public byte[] GetPayloadBuffer()
        {
            return data;
        }

        /// <summary>
        /// Hands back the backing array itself when the slice covers all of it; otherwise copies
        /// the slice, e.g. offset 12 and length 88 in a 100-byte array gives a new 88-byte array.
        /// </summary>
        public byte[] GetPayload()
        {
            if (offset == 0 && length == data.Length)
            {
                return data;
            }
            byte[] payload = new byte[length];
            Buffer.BlockCopy(data, offset, payload, 0, length);
            return payload;
        }

        public int GetPayloadLength()
        {
            return length;
        }

        /// <summary>
        /// The caller must supply at least BodyTotalLength bytes from start. The id goes in the
        /// machine's byte order, and the type byte goes at start+8. Bytes start+9 to start+11 keep
        /// whatever the caller's buffer held.
        /// </summary>
        public void ToStream(byte[] buffer, int start)
        {
            byte[] idBytes = BitConverter.GetBytes(gramId);
            Buffer.BlockCopy(idBytes, 0, buffer, start, 8);
            buffer[start + 8] = (byte)gramType;
            Buffer.BlockCopy(data, offset, buffer, start + 12, length);
        }

        /// <summary>
        /// Treats everything from start+12 to the buffer's end as payload and keeps a reference to
        /// the buffer without copying; for a 100-byte buffer and start 0, offset is 12 and length
        /// 88.
        /// </summary>
        public static BinaryGram Parse(byte[] buffer, int start)
        {
            ulong id = BitConverter.ToUInt64(buffer, start);
            FragmentKind type = (FragmentKind)buffer[start + 8];
            return new BinaryGram(id, buffer, start + 12, buffer.Length - start - 12, type);
        }
    }
}

namespace UdpReceiving
{
    internal class UdpMessageReceiver : IContract
    {
        private SelneVex.Engine.Udp.IUdpClient udpClient;

        private SelneVex.Engine.ContractStyle.Stream.IStreamContractHelper contractHelper;

		/// <summary>
		/// Caches one UserAddress per remote endpoint so that repeated datagrams from the same
		/// sender share the same address object; entries are only added, never removed.
		/// </summary>
		private Dictionary<System.Net.IPEndPoint, SelneVex.Core.UserAddress> userAddresses = 
            new Dictionary<System.Net.IPEndPoint, SelneVex.Core.UserAddress>();

        private int receiveBufferSize = 1024;

        private int appServerId = 0;

        public UdpMessageReceiver(SelneVex.Engine.Udp.IUdpClient client, SelneVex.Engine.ContractStyle.Stream.IStreamContractHelper helper, int _receiveBuffSize, int appServerID)
        {
            udpClient = client;
            contractHelper = helper;
            receiveBufferSize = _receiveBuffSize;
            appServerId = appServerID;
        }

        /// <summary>
        /// Each call consumes exactly one datagram; bytes past header plus declared body length are
        /// ignored.
        /// </summary>
        public MessageReceiving.ReceivedMessage Receive()
        {
            System.Net.IPEndPoint remoteEndPoint = null;
            byte[] datagram = udpClient.Receive(ref remoteEndPoint);
            if (datagram == null)
            {
                return null;
            }
            // Registers the sender before validation so that even rejected datagrams are reported
            // against a stable address.
            if (!userAddresses.ContainsKey(remoteEndPoint))
            {
                userAddresses.Add(remoteEndPoint, new SelneVex.Core.UserAddress(remoteEndPoint, appServerId));
            }
            SelneVex.Core.UserAddress address = userAddresses[remoteEndPoint];
            // Header must be fully present before ParseMessageHeader reads it.
            if (datagram.Length < contractHelper.MessageHeaderLength)
            {
                return new MessageReceiving.ReceivedMessage(address, SelneVex.Core.MessageInvalidType.DataLacked);
            }
            SelneVex.Engine.ContractStyle.Stream.IStreamMessageHeader header = contractHelper.ParseMessageHeader(datagram, 0);
            if (header.StartToken != contractHelper.MessageStartToken)
            {
                return new MessageReceiving.ReceivedMessage(address, SelneVex.Core.MessageInvalidType.InvalidToken);
            }
            // Summed as long so that a huge declared body length cannot overflow int before the
            // comparison with the datagram size.
            long totalLength = (long)contractHelper.MessageHeaderLength + header.MessageBodyLength;
            if (header.MessageBodyLength < 0)
            {
                return new MessageReceiving.ReceivedMessage(address, SelneVex.Core.MessageInvalidType.InvalidHeader);
            }
            // E.g. an 8-byte header declaring 20 body bytes in a 25-byte datagram needs 28 bytes,
            // so it is reported as DataLacked.
            if (totalLength > datagram.Length)
            {
                return new MessageReceiving.ReceivedMessage(address, SelneVex.Core.MessageInvalidType.DataLacked);
            }
            // An empty body stays null instead of a zero-length array.
            byte[] body = null;
            if (header.MessageBodyLength > 0)
            {
                body = new byte[header.MessageBodyLength];
                Buffer.BlockCopy(datagram, contractHelper.MessageHeaderLength, body, 0, header.MessageBodyLength);
            }
            SelneVex.Engine.ContractStyle.Stream.StreamMessage message = new SelneVex.Engine.ContractStyle.Stream.StreamMessage(header, body, 0, address);
            return new MessageReceiving.ReceivedMessage(address, message);
        }
    }
}

namespace TextReceiving
{
    internal class TextStreamReceiver : IContract
    {
        private DelimitedReceiver reader;

        private System.Net.Sockets.NetworkStream stream;

        private SelneVex.Engine.ContractStyle.Text.ITextContractHelper contractHelper;

        private SelneVex.Core.UserAddress userAddress;

        private int receiveBufferSize = 1024;

        public TextStreamReceiver(System.Net.Sockets.NetworkStream stream, SelneVex.Engine.ContractStyle.Text.ITextContractHelper helper, SelneVex.AgileIPE remote, int _receiveBuffSize, int appServerID)
        {
            this.stream = stream;
            contractHelper = helper;
            receiveBufferSize = _receiveBuffSize;
            userAddress = new SelneVex.Core.UserAddress(remote.IPEndPoint, appServerID);
            // The source gets the buffer size and the contract's start and end tokens, which bound
            // how much one message may occupy before it is refused.
            ReceiveSource source = new ReceiveSource(
                this.stream, receiveBufferSize, 
                contractHelper.StartToken, 
                contractHelper.EndToken, contractHelper);

            reader = new DelimitedReceiver(source, null, null);
        }

        public MessageReceiving.ReceivedMessage Receive()
        {
            string text;
            // Keeps trying to cut out a delimited message and, while none is found and the buffer
            // still has room, appends more stream bytes into the free tail of the reader's buffer.
            for (text = reader.ReadUntilDelimiter(); text == null && reader.GetFreeSpace() > 0; text = reader.ReadUntilDelimiter())
            {
                // Returns null rather than blocking when no bytes are waiting, so callers can
                // poll; the partial data stays buffered for the next call.
                if (!stream.DataAvailable)
                {
                    return null;
                }
                int count = stream.Read(reader.GetBuffer(), reader.GetFilledLength(), reader.GetFreeSpace());
                reader.Advance(count);
            }
            // Reaching here without text means the buffer filled up with no complete message, so
            // it is reported as oversized.
            if (text == null)
            {
                return new MessageReceiving.ReceivedMessage(userAddress, SelneVex.Core.MessageInvalidType.MessageSizeOverflow);
            }
            // The header is checked before the overall format, so a text failing both gets
            // InvalidHeader.
            SelneVex.Core.IMessageHeader header = contractHelper.ParseMessageHeader(text);
            if (header == null)
            {
                return new MessageReceiving.ReceivedMessage(userAddress, SelneVex.Core.MessageInvalidType.InvalidHeader);
            }
            if (!contractHelper.IsRightFormatMessage(text))
            {
                return new MessageReceiving.ReceivedMessage(userAddress, SelneVex.Core.MessageInvalidType.InvalidToken);
            }
            SelneVex.Core.IMessage message = new SelneVex.Engine.ContractStyle.Text.TextMessage(header, text, userAddress);
            return new MessageReceiving.ReceivedMessage(userAddress, message);
        }
    }
}

namespace EmptyMessages
{
    internal class EmptyGram : BaseMessage
    {
        public int BodyTotalLength
        {
            get
            {
                return 0;
            }
        }

        public void ToStream(byte[] buffer, int start)
        {
        }
    }
}

namespace TcpConnecting
{
    internal sealed class TcpConnection : IDisposable
    {
        private System.Net.Sockets.TcpClient tcpClient = null;

        /// <summary>
        /// Server endpoint and optional local bind address; Connect reads them and overwrites the
        /// local pair with the endpoint actually used.
        /// </summary>
        private string serverIp = "";

        private int serverPort = 0;

        private int localPort = 0;

        private string localIp = null;

        /// <summary>
        /// Socket buffer sizes applied in Connect, so setting them afterwards has no effect on the
        /// open socket.
        /// </summary>
        private int sendBufferSize = 8192;

        private int receiveBufferSize = 8192;

        public TcpConnection()
        {
        }

        /// <summary>
        /// Port 0 and a null local IP leave local binding to the system.
        /// </summary>
        public TcpConnection(string _serverIp, int _serverPort) : this(_serverIp, _serverPort, 0, null)
        {
        }

        public TcpConnection(string _serverIp, int _serverPort, int iniLocalPort) : this(_serverIp, _serverPort, iniLocalPort, null)
        {
        }

        public TcpConnection(string _serverIp, int _serverPort, int iniLocalPort, string localIP)
        {
            serverIp = _serverIp;
            serverPort = _serverPort;
            localPort = iniLocalPort;
            localIp = localIP;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetServerIp()
        {
            return serverIp;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetServerIp(string value)
        {
            serverIp = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetServerPort()
        {
            return serverPort;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetServerPort(int value)
        {
            serverPort = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetLocalPort()
        {
            return localPort;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetLocalPort(int value)
        {
            localPort = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetLocalIp()
        {
            return localIp;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetLocalIp(string value)
        {
            localIp = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetSendBufferSize()
        {
            return sendBufferSize;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetSendBufferSize(int value)
        {
            sendBufferSize = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetReceiveBufferSize()
        {
            return receiveBufferSize;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetReceiveBufferSize(int value)
        {
            receiveBufferSize = value;
        }

        /// <summary>
        /// A local port of zero or less together with a null local IP gives an unbound client.
        /// Otherwise the client binds to the local endpoint first. A missing IP becomes the first
        /// entry from NetworkHelper.GetIPList and stays stored in localIp. Port 0 in that endpoint
        /// lets the system choose a port.
        /// </summary>
        public System.Net.Sockets.NetworkStream Connect()
        {
            try
            {
				List<string> ipList;
                if (localPort <= 0 && localIp == null)
                {
                    tcpClient = new System.Net.Sockets.TcpClient();
                }
                else
                {
                    if (localIp == null)
                    {
                        ipList = SelneVex.NetworkHelper.GetIPList();
                        localIp = ipList[0];
                    }
                    tcpClient = new System.Net.Sockets.TcpClient(new System.Net.IPEndPoint(
                        System.Net.IPAddress.Parse(localIp), localPort));
                }
                tcpClient.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket
                    , System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                tcpClient.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket
                    , System.Net.Sockets.SocketOptionName.SendBuffer, sendBufferSize);
                tcpClient.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket
                    , System.Net.Sockets.SocketOptionName.ReceiveBuffer, receiveBufferSize);

                tcpClient.Connect(serverIp, serverPort);
                // Writes back the bound endpoint so GetLocalPort and GetLocalIp report the real
                // values after connecting.
                localPort = ((System.Net.IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
                localIp = ((System.Net.IPEndPoint)tcpClient.Client.LocalEndPoint).Address.ToString();
                System.Net.Sockets.NetworkStream stream = tcpClient.GetStream();
                return stream;
            }
            catch (Exception ex)
            {
                // Closes a half-set-up client before rethrowing so a failed connect does not leave
                // an open socket.
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Safe to call when Connect was never called; it closes only a client that was created.
        /// </summary>
        public void Dispose()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
        }
    }
}
