using System;
using System.Net.Sockets;
using ConnectionEvents;
using Messages;
using SelneVex;
using Sinks;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's binary transport, entered behind its licence checks: a connection is handed to
    /// it the way its accept engine would, and messages travel in the framing of the header class.
    /// </summary>
    public class TransportTests
    {
        private class EchoController : ControllerBase
        {
            public bool CanProcess(int messageType) => messageType == 7;

            public Message ProcessMessage(Message message)
            {
                return new Message(new LocalIdentity().EncryptPayload(message.GetHeader()), message.GetBody());
            }
        }

        private static (PassThroughTlsHandler, NetworkStream) Connect()
        {
            PassThroughTlsHandler transport = new PassThroughTlsHandler();
            transport.SetIdentity(new LocalIdentity());
            transport.SetSessionHandler(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(new ControllerBase[] { new EchoController() })), new ChannelHandler(), true));
            return (transport, Wire.Connect(transport));
        }

        [Fact]
        public void ListeningIsRefusedWithoutLicence()
        {
            PassThroughTlsHandler transport = new PassThroughTlsHandler();
            transport.SetPort(0);
            Assert.ThrowsAny<Exception>(() => transport.Initialize());
        }

        [Fact]
        public void FramedMessagesReachTheirControllerAndTheReplyComesBack()
        {
            (PassThroughTlsHandler transport, NetworkStream stream) = Connect();
            LocalIdentity alice = new LocalIdentity(ClientType.DotNET);
            byte[] first = alice.CreateMessage<Routing.InviteRequestContract>("alice", 9, null, "bob").ToStream();
            byte[] second = alice.CreateMessage<ESPlus.FileTransceiver.FoldTransferingNextFileInfo>("alice", 7, new ESPlus.FileTransceiver.FoldTransferingNextFileInfo { RelativeFilePath = "a/b.txt", FileLength = 12 }).ToStream();
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            stream.Write(both, 0, 50);
            stream.Flush();
            System.Threading.Thread.Sleep(50);
            stream.Write(both, 50, both.Length - 50);

            Message reply = Wire.Read(stream);
            Assert.Equal(7, reply.GetHeader().GetPriority());
            Assert.Equal("alice", reply.GetHeader().GetReceiverName());
            Assert.Equal("a/b.txt", new LocalIdentity().ReadMessage<ESPlus.FileTransceiver.FoldTransferingNextFileInfo>(reply).RelativeFilePath);
            Assert.Equal(1, transport.ConnectionCount);
        }

        [Fact]
        public void ATlsClientThatSendsNoHandshakeIsGivenUp()
        {
            using (System.Security.Cryptography.RSA key = System.Security.Cryptography.RSA.Create(2048))
            {
                System.Security.Cryptography.X509Certificates.CertificateRequest request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=localhost", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                SecureSocketServer.SslClientSession transport = new SecureSocketServer.SslClientSession(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)), System.Security.Authentication.SslProtocols.None, true);

                System.Threading.Tasks.Task connecting = System.Threading.Tasks.Task.Run(() => Wire.Connect(transport));

                Assert.True(((IAsyncResult)connecting).AsyncWaitHandle.WaitOne(20000), "the handshake still waits");
                Assert.True(connecting.IsFaulted);
                Assert.Equal(0, transport.ConnectionCount);
            }
        }

        [Fact]
        public void AHeaderOfAnotherProtocolClosesTheConnection()
        {
            (PassThroughTlsHandler transport, NetworkStream stream) = Connect();
            byte[] bad = new LocalIdentity(ClientType.DotNET).SendEmpty("alice", 7).ToStream();
            bad[0] = 99;
            stream.Write(bad, 0, bad.Length);
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            Assert.Equal(0, transport.ConnectionCount);
        }
    }
}
