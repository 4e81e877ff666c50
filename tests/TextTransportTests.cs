using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using ConnectionEvents;
using ESPlus.FileTransceiver;
using Handlers;
using Messages;
using SelneVex;
using Sinks;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's text transport (MessageSessions.ClientSession), entered behind its licence
    /// check: a connection is handed to it as its accept engine would, and messages travel as
    /// frames of the text contract.
    /// </summary>
    public class TextTransportTests
    {
        /// <summary>
        /// Records every message and echoes it back.
        /// </summary>
        private class EchoController : ControllerBase
        {
            public readonly BlockingCollection<Message> Received = new BlockingCollection<Message>();

            public bool CanProcess(int messageType) => true;

            public Message ProcessMessage(Message message)
            {
                this.Received.Add(message);
                return new Message(new LocalIdentity().EncryptPayload(message.GetHeader()), message.GetBody());
            }
        }

        private static string ReadFrame(NetworkStream stream)
        {
            StringBuilder text = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                text.Append((char)b);
                if (b == '>')
                {
                    break;
                }
            }
            return text.ToString();
        }

        [Fact]
        public void ListeningIsRefusedWithoutLicence()
        {
            MessageSessions.ClientSession transport = new MessageSessions.ClientSession();
            transport.SetIdentity(new LocalIdentity());
            transport.SetPort(0);
            Assert.ThrowsAny<Exception>(() => transport.Initialize());
        }

        [Fact]
        public void AFrameSplitOverTwoReadsReachesTheHandlerOnceAndTheReplyComesBackAsAFrame()
        {
            MessageSessions.ClientSession transport = new MessageSessions.ClientSession();
            EchoController controller = new EchoController();
            transport.SetIdentity(new LocalIdentity());
            transport.SetSessionHandler(new RoomConnector(new SendTargetAdapter(new Messaging.Routing.ProcessorResolver(new ControllerBase[] { controller })), new ChannelHandler(), true));
            NetworkStream stream = Wire.Connect(transport);
            MessageHandler contract = new MessageHandler();
            LocalIdentity alice = new LocalIdentity(ClientType.DotNET);
            byte[] first = contract.ToFrame(alice.CreateMessage<FoldTransferingNextFileInfo>("alice", 7, new FoldTransferingNextFileInfo { RelativeFilePath = "a/first.txt", FileLength = 1 }).ToStream());
            byte[] second = contract.ToFrame(alice.CreateMessage<FoldTransferingNextFileInfo>("alice", 7, new FoldTransferingNextFileInfo { RelativeFilePath = "a/second.txt", FileLength = 2 }).ToStream());

            stream.Write(first, 0, 20);
            stream.Flush();
            System.Threading.Thread.Sleep(50);
            stream.Write(first, 20, first.Length - 20);
            stream.Write(second, 0, second.Length);

            LocalIdentity server = new LocalIdentity();
            Message reply = contract.ParseMessage(ReadFrame(stream));
            Assert.Equal("alice", reply.GetHeader().GetReceiverName());
            Assert.Equal("a/first.txt", server.ReadMessage<FoldTransferingNextFileInfo>(reply).RelativeFilePath);
            Assert.Equal("a/second.txt", server.ReadMessage<FoldTransferingNextFileInfo>(contract.ParseMessage(ReadFrame(stream))).RelativeFilePath);
            Assert.Equal(2, controller.Received.Count);
        }
    }
}
