/*
 * Opens a TCP connection to a host and port, with optional local binding, socket buffer sizes, a
 * 15-second connect timeout and OS-level keep-alive. Connect resolves a host name to an address
 * and creates and configures the TcpClient. It then connects the client through TimedTcpConnector,
 * records the local endpoint actually used and returns the network stream. The properties are
 * plain fields that Connect reads, so set them before calling it; Connect also overwrites Host,
 * LocalPort and LocalAddress with the resolved values.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;
using System.Net;
using TimedConnect;
using SelneVex;
using EmbeddedTextCodec;

namespace TcpConnector
{
    internal sealed partial class TcpSession : IDisposable
    {
        private TcpClient client;
        private string host;
        private int port;
        private int localPort;
        private string localAddress;
        private int sendBufferSize;
        private int receiveBufferSize;

        public TcpSession(string host, int port) : this(host, port, 0, null)
        {
        }

        public TcpSession(string host, int port, int localPort) : this(host, port, localPort, null)
        {
        }

        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public int LocalPort
        {
            get { return localPort; }
            set { localPort = value; }
        }

        public string LocalAddress
        {
            get { return localAddress; }
            set { localAddress = value; }
        }

        public int SendBufferSize
        {
            get { return sendBufferSize; }
            set { sendBufferSize = value; }
        }

        public int ReceiveBufferSize
        {
            get { return receiveBufferSize; }
            set { receiveBufferSize = value; }
        }

        public NetworkStream Connect()
        {
            try
            {
                bool needResolve = !NetworkHelper.IsIPAddress(host);
                if (needResolve)
                {
                    // Only the first resolved address is used, and it replaces the host name in
                    // the field; if resolution returns no addresses, Parse below throws on the
                    // unchanged name.
                    IPHostEntry entry = Dns.GetHostEntry(host);
                    if (entry.AddressList.Length != 0)
                    {
                        host = entry.AddressList[0].ToString();
                    }
                }
                IPAddress address = IPAddress.Parse(host);
                if (address.AddressFamily == AddressFamily.InterNetworkV6 && !Socket.OSSupportsIPv6)
                {
                    throw new NotSupportedException(EmbeddedTextLoader.ReadEmbeddedString(14186));
                }
                if (address.AddressFamily == AddressFamily.InterNetwork && !Socket.OSSupportsIPv4)
                {
                    throw new NotSupportedException(EmbeddedTextLoader.ReadEmbeddedString(14342));
                }
                // A local endpoint is bound only when a positive local port or a local address is
                // set. With a port but no address, the first local address of the remote address's
                // family is used, so port 5000 alone binds to that address on port 5000.
                bool useDefaultLocal = localPort <= 0 && localAddress == null;
                if (!useDefaultLocal)
                {
                    bool noLocalAddress = localAddress == null;
                    if (noLocalAddress)
                    {
                        List<string> ip = NetworkHelper.GetIPList(address.AddressFamily);
                        localAddress = ip[0];
                    }
                    client = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), localPort));
                }
                else
                {
                    client = new TcpClient(address.AddressFamily);
                }
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, sendBufferSize);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);

                // Waits up to 15000 ms. On a timeout or a connect error it throws, and the catch
                // below closes the client created above.
                TimedTcpConnector connector = new TimedTcpConnector(client, host, port, 15000);
                client = connector.ConnectWithTimeout();

                // These now hold the port the OS picked, so a later Connect on the same session
                // would bind to that port.
                localPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                localAddress = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();

                // Turns keep-alive on, with the first probe after 1000 ms idle and further probes
                // every 1000 ms.
                byte[] keepAliveValues = CreateKeepAliveValues(1, 1000, 1000);
                client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);

                return client.GetStream();
            }
            catch (Exception ex)
            {
                bool hasClient = client != null;
                if (hasClient)
                {
                    client.Close();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Builds the 12-byte input for the keep-alive IOControl: three 32-bit integers at offsets
        /// 0, 4 and 8, in the machine's byte order, with times in milliseconds.
        /// </summary>
        internal static byte[] CreateKeepAliveValues(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(onOff).CopyTo(values, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(values, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(values, 8);
            return values;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Close();
            }
        }
    }
}
