using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using Messages;
using SecureSocketServer;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// A client connection handed to a server transport the way its accept engine would (the
    /// accept engine itself is behind the licence check), and the framing to read its messages.
    /// </summary>
    internal static class Wire
    {
        /// <summary>
        /// The engine's Initialize run behind its checks (Compose, ConfigureServer and, unless told
        /// not to, CompleteInitialize); returns its transport.
        /// </summary>
        public static PassThroughTlsHandler Start(RapidServerEngine engine, int port, ICustomizeHandler customizeHandler, IBasicHandler basicHandler, bool complete = true)
        {
            var parts = engine.Compose(port, customizeHandler, basicHandler);
            engine.ConfigureServer(port, parts.LocalIdentity, parts.Connector, false);
            if (complete)
            {
                engine.CompleteInitialize(port, parts.Forwarder, parts.CustomizeHandler, parts.BasicHandler);
            }
            return (PassThroughTlsHandler)typeof(RapidServerEngine).GetField("serverEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
        }

        /// <summary>
        /// A DotNET client connects and logs on with password "pw"; the answer must be the expected one.
        /// </summary>
        public static NetworkStream LogOn(ConnectionBase transport, string userID, LogonResult expected = LogonResult.Succeed)
        {
            LocalIdentity client = new LocalIdentity(ClientType.DotNET);
            BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
            basicRoom.Initialize();
            NetworkStream stream = Connect(transport);
            Write(stream, client.CreateMessage<ReqLogonContract>(userID, basicRoom.Logon, new ReqLogonContract("", "pw", "")));
            Assert.Equal(expected, client.ReadMessage<ResLogonContract>(NextOfType(stream, basicRoom.Logon)).LogonResult);
            return stream;
        }

        public static NetworkStream Connect(ConnectionBase transport)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient accepted = listener.AcceptTcpClient();
            listener.Stop();
            transport.OnClientConnected(accepted.GetStream(), (IPEndPoint)accepted.Client.RemoteEndPoint);
            client.ReceiveTimeout = 5000;
            return client.GetStream();
        }

        /// <summary>
        /// Accepts on the listener for the transport, in the background, until the listener stops.
        /// </summary>
        public static void AcceptFor(ConnectionBase transport, TcpListener listener)
        {
            System.Threading.Thread accepting = new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient accepted = listener.AcceptTcpClient();
                        transport.OnClientConnected(accepted.GetStream(), (IPEndPoint)accepted.Client.RemoteEndPoint);
                    }
                }
                catch (SocketException)
                {
                }
                catch (InvalidOperationException)
                {
                    // Stopped during an accept (ObjectDisposedException) or before one began.
                }
            });
            accepting.IsBackground = true;
            accepting.Start();
        }

        public static void Write(NetworkStream stream, Message message)
        {
            byte[] bytes = message.ToStream();
            stream.Write(bytes, 0, bytes.Length);
        }

        public static Message Read(NetworkStream stream)
        {
            byte[] header = ReadExactly(stream, Messaging.Packets.MessagePacket.HeaderLength);
            int bodyLength = BitConverter.ToInt32(header, 8);
            byte[] whole = new byte[header.Length + bodyLength];
            header.CopyTo(whole, 0);
            ReadExactly(stream, bodyLength).CopyTo(whole, header.Length);
            return Message.Parse(whole, 0);
        }

        /// <summary>
        /// Reads past the messages of other types.
        /// </summary>
        public static Message NextOfType(NetworkStream stream, int messageType)
        {
            while (true)
            {
                Message message = Read(stream);
                if (message.GetHeader().GetPriority() == messageType)
                {
                    return message;
                }
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }
    }
}
