using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelneVex.Core;
using SelneVex.Engine.ContractStyle.Stream;
using SelneVex.Engine.ContractStyle.Text;
using SelneVex.Engine.Tcp;
using SelneVex.Engine.Tcp.Server;
using SelneVex.Server;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The 001 engines. Their listener (TcpAcceptEngine) refuses without a licence, so each test hands an
    /// accepted loopback connection to the code that runs after the check.
    /// </summary>
    public class SelneVexEnginesTests
    {
        [Fact]
        public void ProxyForwardsBothWaysAndClosesTheServerSideWhenTheClientLeaves()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            TCPProxy proxy = new TCPProxy(0, "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            ManualResetEventSlim pairDisposed = new ManualResetEventSlim();
            proxy.ConnectionPairDisposed += ipe => pairDisposed.Set();

            Socket accepted = Accept(out TcpClient client);
            proxy.OnNewClient(new NetworkStream(accepted, true), accepted.RemoteEndPoint);
            TcpClient serverSide = server.AcceptTcpClient();
            serverSide.ReceiveTimeout = 5000;
            server.Stop();

            client.GetStream().Write(Encoding.UTF8.GetBytes("ping"));
            Assert.Equal("ping", Read(serverSide.GetStream(), 4));
            serverSide.GetStream().Write(Encoding.UTF8.GetBytes("pong"));
            Assert.Equal("pong", Read(client.GetStream(), 4));

            client.Close();
            Assert.Equal(0, serverSide.GetStream().Read(new byte[1], 0, 1));
            Assert.True(pairDisposed.Wait(5000));
            Assert.Equal(0, proxy.ConnectionCount);
        }

        [Fact]
        public void ProxyDropsThePairWhenTheServerStopsReadingPastTheWriteTimeout()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Server.ReceiveBufferSize = 4096;
            server.Start();
            TCPProxy proxy = new TCPProxy(0, "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            proxy.WriteTimeoutInMSecs = 500;
            ManualResetEventSlim pairDisposed = new ManualResetEventSlim();
            proxy.ConnectionPairDisposed += ipe => pairDisposed.Set();

            Socket accepted = Accept(out TcpClient client);
            proxy.OnNewClient(new NetworkStream(accepted, true), accepted.RemoteEndPoint);
            TcpClient stalled = server.AcceptTcpClient();
            server.Stop();
            Thread writing = new Thread(() =>
            {
                try
                {
                    byte[] chunk = new byte[65536];
                    for (int i = 0; i < 4096; i++)
                    {
                        client.GetStream().Write(chunk, 0, chunk.Length);
                    }
                }
                catch (Exception)
                {
                }
            });
            writing.IsBackground = true;
            writing.Start();

            Assert.True(pairDisposed.Wait(15000));
            client.Close();
            stalled.Close();
        }

        [Fact]
        public void TextEngineSplitsTheStreamAtTheEndTokenAndAnswers()
        {
            List<string> received = new List<string>();
            TextTcpEngine engine = new TextTcpEngine();
            engine.TextContractHelper = new AngleTextHelper();
            engine.MessageHandler = new Answer(m =>
            {
                string text = ((TextMessage)m).Text;
                received.Add(text);
                return Encoding.UTF8.GetBytes("ok" + text);
            });

            Socket accepted = Accept(out TcpClient client);
            engine.OnClientConnected(new NetworkStream(accepted, true), accepted.RemoteEndPoint);
            client.GetStream().Write(Encoding.UTF8.GetBytes("<a><b"));
            Assert.Equal("ok<a>", Read(client.GetStream(), 5));
            client.GetStream().Write(Encoding.UTF8.GetBytes(">"));

            Assert.Equal("ok<b>", Read(client.GetStream(), 5));
            Assert.Equal(new[] { "<a>", "<b>" }, received);
            client.Close();
        }

        [Fact]
        public void StreamEngineReadsHeaderAndBodyAndAnswers()
        {
            StreamTcpEngine engine = new StreamTcpEngine();
            engine.StreamContractHelper = new TokenLengthHelper();
            engine.MessageHandler = new Answer(m => Encoding.UTF8.GetBytes("re:" + Encoding.UTF8.GetString(((StreamMessage)m).Body)));

            Socket accepted = Accept(out TcpClient client);
            engine.OnClientConnected(new NetworkStream(accepted, true), accepted.RemoteEndPoint);
            client.GetStream().Write(Frame(TokenLengthHelper.Token, "abc"));
            Assert.Equal("re:abc", Read(client.GetStream(), 6));
            client.GetStream().Write(Frame(TokenLengthHelper.Token, "xyz1"));
            Assert.Equal("re:xyz1", Read(client.GetStream(), 7));
            client.Close();
        }

        [Fact]
        public void StreamEngineDropsAConnectionWhoseHeaderHasAWrongToken()
        {
            bool handled = false;
            DisconnectedType? why = null;
            ManualResetEventSlim gone = new ManualResetEventSlim();
            StreamTcpEngine engine = new StreamTcpEngine();
            engine.StreamContractHelper = new TokenLengthHelper();
            engine.MessageHandler = new Answer(m => { handled = true; return null; });
            engine.UserDisconnected += (address, type) => { why = type; gone.Set(); };

            Socket accepted = Accept(out TcpClient client);
            engine.OnClientConnected(new NetworkStream(accepted, true), accepted.RemoteEndPoint);
            client.GetStream().Write(Frame(TokenLengthHelper.Token + 1, "abc"));

            Assert.True(gone.Wait(5000));
            Assert.Equal(DisconnectedType.InvalidMessage, why);
            Assert.False(handled);
            Assert.Equal(0, engine.ConnectionCount);
            client.Close();
        }

        [Fact]
        public void UdpSessionDeliversMessagesInOrderWhenADataPacketIsLost()
        {
            UdpClient udpA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpClient udpB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpSession a = new UdpSession(udpA, (IPEndPoint)udpB.Client.LocalEndPoint, 30, 102400, 1500, false);
            UdpSession b = new UdpSession(udpB, (IPEndPoint)udpA.Client.LocalEndPoint, 30, 102400, 1500, false);
            int dropped = 0;
            Pump(udpA, a, data => false);
            Pump(udpB, b, data => data[1] == 0 && Interlocked.Exchange(ref dropped, 1) == 0);

            byte[] big = new byte[1500];
            new Random(7).NextBytes(big);
            a.Send(Encoding.UTF8.GetBytes("one"), true);
            a.Send(big, true);
            a.Send(Encoding.UTF8.GetBytes("three"), true);

            List<byte[]> got = new List<byte[]>();
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (got.Count < 3 && DateTime.Now < deadline)
            {
                byte[] message = b.Receive();
                if (message == null)
                {
                    Thread.Sleep(10);
                    continue;
                }
                got.Add(message);
            }
            a.Close();
            b.Close();
            udpA.Close();
            udpB.Close();

            Assert.Equal(1, dropped);
            Assert.Equal(3, got.Count);
            Assert.Equal("one", Encoding.UTF8.GetString(got[0]));
            Assert.Equal(big, got[1]);
            Assert.Equal("three", Encoding.UTF8.GetString(got[2]));
        }

        [Fact]
        public void UdpSessionReceivePathWaitsNeitherForMtuProbingNorForABlockedSend()
        {
            UdpClient udpA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpClient udpB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udpA.Client.ReceiveTimeout = 5000;
            UdpSession a = new UdpSession(udpA, (IPEndPoint)udpB.Client.LocalEndPoint, 30, 102400, 1500, true);
            App.ReliableUdp.ReliableUdpSender b = new App.ReliableUdp.ReliableUdpSender(udpB, (IPEndPoint)udpA.Client.LocalEndPoint, 30);
            IPEndPoint from = null;

            b.SendTimestamp(DateTime.Now, 0, 0);
            byte[] pingAck = udpA.Receive(ref from);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            a.OnReceive(pingAck);
            long pingAckMs = watch.ElapsedMilliseconds;

            Thread sending = new Thread(() => a.Send(new byte[100000], true));
            sending.IsBackground = true;
            sending.Start();
            for (int i = 0; i < 100 && !a.IsBufferFull(); i++)
            {
                Thread.Sleep(20);
            }
            b.SendMtuAck(1000);
            byte[] mtuAck = udpA.Receive(ref from);
            bool mtuAckHandled = System.Threading.Tasks.Task.Run(() => a.OnReceive(mtuAck)).Wait(2000);
            a.Close();
            b.Stop();
            udpA.Close();
            udpB.Close();

            Assert.True(pingAckMs < 400, "a ping ack waited " + pingAckMs + " ms for MTU probing");
            Assert.True(mtuAckHandled, "an MTU ack waited for a send blocked on a full window");
        }

        private static void Pump(UdpClient udp, UdpSession session, Func<byte[], bool> drop)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] data = udp.Receive(ref from);
                        if (!drop(data))
                        {
                            session.OnReceive(data);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static Socket Accept(out TcpClient client)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            client.ReceiveTimeout = 5000;
            Socket accepted = listener.AcceptSocket();
            listener.Stop();
            return accepted;
        }

        private static string Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                Assert.True(read > 0, "connection closed early");
                done += read;
            }
            return Encoding.UTF8.GetString(buffer);
        }

        private static byte[] Frame(int token, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            byte[] frame = new byte[8 + bodyBytes.Length];
            BitConverter.GetBytes(token).CopyTo(frame, 0);
            BitConverter.GetBytes(bodyBytes.Length).CopyTo(frame, 4);
            bodyBytes.CopyTo(frame, 8);
            return frame;
        }

        private sealed class Answer : IMessageHandler
        {
            private readonly Func<IMessage, byte[]> answer;

            public Answer(Func<IMessage, byte[]> answer)
            {
                this.answer = answer;
            }

            public byte[] HandleMessage(IMessage message)
            {
                return this.answer(message);
            }
        }

        private sealed class TextHeader : IMessageHeader
        {
        }

        /// <summary>
        /// Messages look like "&lt;...&gt;" in UTF-8.
        /// </summary>
        private sealed class AngleTextHelper : ITextContractHelper
        {
            public string StartToken => "<";

            public string EndToken => ">";

            public IMessageHeader ParseMessageHeader(string message) => message.StartsWith("<") ? new TextHeader() : null;

            public bool IsRightFormatMessage(string message) => message.StartsWith("<") && message.EndsWith(">");

            public string GetStrFromStream(byte[] buffer, int offset, int count) => Encoding.UTF8.GetString(buffer, offset, count);

            public byte[] GetBytesFromStr(string text) => Encoding.UTF8.GetBytes(text);
        }

        private sealed class TokenLengthHeader : IStreamMessageHeader
        {
            public int StartToken { get; set; }

            public int MessageBodyLength { get; set; }
        }

        /// <summary>
        /// An 8-byte header: the start token, then the body length.
        /// </summary>
        private sealed class TokenLengthHelper : IStreamContractHelper
        {
            public const int Token = 0x5A5A;

            public int MessageHeaderLength => 8;

            public int MessageStartToken => Token;

            public IStreamMessageHeader ParseMessageHeader(byte[] buffer, int offset) =>
                new TokenLengthHeader { StartToken = BitConverter.ToInt32(buffer, offset), MessageBodyLength = BitConverter.ToInt32(buffer, offset + 4) };
        }
    }
}
