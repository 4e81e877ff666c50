/*
 * Opens a TCP connection to a host and port, optionally bound to a local address and port, and
 * returns the network stream. Connect resolves a name to one address and checks OS support for its
 * family. It then sets socket options and connects through TimedTcpConnector with a 15-second
 * limit before recording the real local endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ResourceCipher;
using TimedConnection;

namespace SocketClient
{
	internal sealed partial class TcpSession : IDisposable
	{
		private TcpClient tcpClient;

		private string host;

		private int port;

		private int localPort;

		private string localAddress;

		private int sendBufferSize;

		private int receiveBufferSize;

		public TcpSession(string host, int port)
			: this(host, port, 0, null)
		{
		}

		public TcpSession(string host, int port, int localPort)
			: this(host, port, localPort, null)
		{
		}

		public TcpSession(string host, int port, int localPort, string localAddress)
		{
			this.host = host;
			this.port = port;
			this.localPort = localPort;
			this.localAddress = localAddress;
		}

		public string Host
		{
			get
			{
				return host;
			}
			set
			{
				host = value;
			}
		}

		public int Port
		{
			get
			{
				return port;
			}
			set
			{
				port = value;
			}
		}

		public int LocalPort
		{
			get
			{
				return localPort;
			}
			set
			{
				localPort = value;
			}
		}

		public string LocalAddress
		{
			get
			{
				return localAddress;
			}
			set
			{
				localAddress = value;
			}
		}

		public int SendBufferSize
		{
			get
			{
				return sendBufferSize;
			}
			set
			{
				sendBufferSize = value;
			}
		}

		public int ReceiveBufferSize
		{
			get
			{
				return receiveBufferSize;
			}
			set
			{
				receiveBufferSize = value;
			}
		}

		public NetworkStream Connect()
		{
			try
			{
				if (!SelneVex.NetworkHelper.IsIPAddress(host))
				{
					// A host that fails the address check is resolved by DNS and replaced by its
					// first address, so later calls skip the lookup; an empty result leaves the
					// name in place and IPAddress.Parse throws.
					IPHostEntry hostEntry = Dns.GetHostEntry(host);
					if (hostEntry.AddressList.Length != 0)
					{
						host = hostEntry.AddressList[0].ToString();
					}
				}
				IPAddress address = IPAddress.Parse(host);
				if (address.AddressFamily == AddressFamily.InterNetworkV6 && !Socket.OSSupportsIPv6)
				{
					throw new NotSupportedException(StringTable.GetString(15886));
				}
				if (address.AddressFamily == AddressFamily.InterNetwork && !Socket.OSSupportsIPv4)
				{
					throw new NotSupportedException(StringTable.GetString(16042));
				}
				// With no local port or address the OS picks the local endpoint; otherwise the
				// client is bound first, and a missing local address is filled from the first
				// local address of the target's family.
				if (localPort <= 0 && localAddress == null)
				{
					tcpClient = new TcpClient(address.AddressFamily);
				}
				else
				{
					if (localAddress == null)
					{
						List<string> ipList = SelneVex.NetworkHelper.GetIPList(address.AddressFamily);
						localAddress = ipList[0];
					}
					tcpClient = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), localPort));
				}
				tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, sendBufferSize);
				tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);
				tcpClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				TimedTcpConnector connector = new TimedTcpConnector(tcpClient, host, port, 15000);
				tcpClient = connector.ConnectWithTimeout();
				// Stores the endpoint actually used, so a local port of 0 becomes the port the OS
				// assigned.
				localPort = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
				localAddress = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Address.ToString();
				NetworkStream result = tcpClient.GetStream();
				return result;
			}
			catch (Exception ex)
			{
				// Closes a client created before the failure, then throws the exception again.
				if (tcpClient != null)
				{
					tcpClient.Close();
				}
				throw ex;
			}
		}

		internal static byte[] BuildHeader(int a, int b, int c)
		{
			// Puts a at offset 0, b at 4 and c at 8 in the machine's byte order; for example,
			// (1,2,3) on a little-endian host gives 01 00 00 00 02 00 00 00 03 00 00 00.
			byte[] array = new byte[12];
			BitConverter.GetBytes(a).CopyTo(array, 0);
			BitConverter.GetBytes(b).CopyTo(array, 4);
			BitConverter.GetBytes(c).CopyTo(array, 8);
			return array;
		}

		public void Dispose()
		{
			if (tcpClient != null)
			{
				tcpClient.Close();
			}
		}
	}
}
