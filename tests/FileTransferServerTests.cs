using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Server;
using ESPlus.FileTransceiver;
using Messages;
using Messaging.Sending;
using ResourceCipher;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's file transfer as RapidServerEngine wires it: the receiving and the sending
    /// FileTransferManager, the FileServiceController the demos use and the FileMessageController the
    /// router hands the file room to. Alice's client messages are built by a client LocalIdentity
    /// and cross the wire as bytes; what the server sends goes to a recording sender.
    /// </summary>
    // The receiving manager keeps its temp folder in a static field (DownloadRoot), so the test
    // classes that set it run one after the other.
    [Collection("FileTransferManager.DownloadRoot")]
    public class FileTransferServerTests : IDisposable
    {
        private class RecordingSender : IMessageSender
        {
            public List<(Message, ClientType?)> Sent = new List<(Message, ClientType?)>();

            public bool SendMessage(bool post, Message message, ClientType? clientType, ActionTypeOnChannelIsBusy action)
            {
                lock (this.Sent)
                {
                    this.Sent.Add((Message.Parse(message.ToStream(), 0), clientType));
                }
                return true;
            }

            public bool SendMessage(bool post, Message message, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, null, action);

            public bool SendToClient(bool post, Message message, ClientType clientType, ActionTypeOnChannelIsBusy action) => this.SendMessage(post, message, clientType, action);

            public bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag) => this.SendMessage(true, message, null, ActionTypeOnChannelIsBusy.Continue);

            public void SetIsConnected(bool connected)
            {
            }

            public List<Message> OfType(int messageType)
            {
                lock (this.Sent)
                {
                    return this.Sent.Where(s => s.Item1.GetHeader().GetPriority() == messageType).Select(s => s.Item1).ToList();
                }
            }
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), "FileTransferServerTests", Guid.NewGuid().ToString("N"));
        private readonly byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        private readonly FileMessageTypeRoom room = new FileMessageTypeRoom();
        private readonly RecordingSender sender = new RecordingSender();
        private readonly LocalIdentity client = new LocalIdentity(ClientType.DotNET);
        private readonly FileServiceController fileController;
        private readonly FileMessageController messageController = new FileMessageController();
        private readonly List<(string ProjectID, string SenderID, ClientType SenderType, string FileName, ulong Size)> requests = new List<(string, string, ClientType, string, ulong)>();
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        public FileTransferServerTests()
        {
            Directory.CreateDirectory(this.folder);
            FileTransferManagement.FileTransferManager.DownloadRoot = Path.Combine(this.folder, "temp");
            this.room.Initialize();
            LocalIdentity localIdentity = new LocalIdentity();

            FileTransferManagement.FileTransferManager fileTransferManager = new FileTransferManagement.FileTransferManager();
            fileTransferManager.SetLogger(null);
            FileTransferService.FileTransferManager transferService = new FileTransferService.FileTransferManager();
            transferService.Logger = null;
            fileTransferManager.TTL4ResumedFileItem = 300;
            transferService.Transport = this.sender;
            transferService.ClientContext = localIdentity;
            transferService.SendingSpan = 1024 * 1024;
            transferService.SendingParasProvider = new FixedSize.FixedSendingParasProvider(2048);
            transferService.Initialize(StringTable.GetString(2232), this.room.FilePackageData);
            this.fileController = new FileServiceController(0);
            this.fileController.SetLogger(null);
            this.fileController.SetTransferService(transferService);
            this.fileController.SetMessageTypeRoom(this.room);
            this.fileController.SetTransferManager(fileTransferManager);
            this.fileController.SetIdentity(localIdentity);
            this.fileController.SetForwarder(this.sender);
            this.fileController.SetTransferName(StringTable.GetString(2232));

            this.messageController.SetMessageTypeRoom(this.room);
            this.messageController.SetForwarder(this.sender);
            this.messageController.SetIdentity(localIdentity);
            this.messageController.SetTransferService(transferService);
            this.messageController.SetTransferManager(fileTransferManager);
            this.messageController.SetFileController(this.fileController);

            this.fileController.FileRequestReceived += (projectID, senderID, senderType, fileName, size, resumed, comment) => this.requests.Add((projectID, senderID, senderType, fileName, size));
            this.fileController.FileTransferingEvents.FileTransCompleted += project => this.completed.Set();
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// A message from alice's client to the server, as the server reads it off the wire.
        /// </summary>
        private void FromAlice<T>(int messageType, T contract, LocalIdentity client = null) where T : class
        {
            Message message = (client ?? this.client).CreateMessage<T>("a#alice", messageType, contract);
            Message received = Message.Parse(message.ToStream(), 0);
            Assert.True(this.messageController.CanProcess(received.GetHeader().GetPriority()));
            Assert.Null(this.messageController.ProcessMessage(received));
        }

        private void OfferUpload(string projectID)
        {
            this.FromAlice(this.room.BeginSendFile, new BeginSendFileContract { ProjectID = projectID, OriginPath = @"C:\docs\report.bin", TotalSize = (ulong)this.data.Length, LastUpdateTime = DateTime.Now });
        }

        private FilePackage Package(string projectID, byte index)
        {
            return new FilePackage(projectID, index, this.data.Skip((index - 1) * 2048).Take(2048).ToArray(), PackageType.FileTransferingPackage);
        }

        [Fact]
        public void UploadIsOfferedThenWrittenWholeUnderTheSavePath()
        {
            this.OfferUpload("up1");

            Assert.Equal(("up1", "alice", ClientType.DotNET, "report.bin", (ulong)this.data.Length), Assert.Single(this.requests));
            string savePath = Path.Combine(this.folder, "FileFold", "report.bin");
            this.fileController.BeginReceiveFile("up1", savePath);
            Message accept = Assert.Single(this.sender.OfType(this.room.RejectOrAcceptFile));
            Assert.Equal("alice", accept.GetHeader().GetReceiverName());
            RejectOrAcceptFileContract answer = this.client.ReadMessage<RejectOrAcceptFileContract>(accept);
            Assert.Equal("up1", answer.ProjectID);
            Assert.True(answer.Agree);

            // The packages come out of order; the file is written in index order all the same.
            foreach (byte index in new byte[] { 1, 3, 2 })
            {
                Assert.False(File.Exists(savePath));
                this.FromAlice(this.room.FilePackageData, this.Package("up1", index));
            }

            Assert.True(this.completed.Wait(5000));
            Assert.Equal(this.data, File.ReadAllBytes(savePath));
        }

        /// <summary>
        /// The packages go to the login ID MSideHelper builds for the device. Its device prefixes
        /// come from a hidden string, and with the placeholder only the WebSocket prefix is known
        /// (for the other types ConstructLoginID throws), so alice answers from a WebSocket client.
        /// </summary>
        [Fact]
        public void DownloadSendsTheRequestThenThePackagesOfTheFile()
        {
            string path = Path.Combine(this.folder, "song.bin");
            File.WriteAllBytes(path, this.data);

            string projectID;
            this.fileController.BeginSendFile("alice", ClientType.WebSocket, path, null, out projectID);
            (Message request, ClientType? clientType) = Assert.Single(this.sender.Sent);
            Assert.Equal(this.room.BeginSendFile, request.GetHeader().GetPriority());
            Assert.Equal("alice", request.GetHeader().GetReceiverName());
            Assert.Equal(ClientType.WebSocket, clientType);
            BeginSendFileContract offer = this.client.ReadMessage<BeginSendFileContract>(request);
            Assert.Equal(projectID, offer.ProjectID);
            Assert.Equal((ulong)this.data.Length, offer.TotalSize);
            Assert.Empty(this.sender.OfType(this.room.FilePackageData));

            this.FromAlice(this.room.RejectOrAcceptFile, new RejectOrAcceptFileContract(projectID, true, 0, null), new LocalIdentity(ClientType.WebSocket));

            Assert.True(this.completed.Wait(5000));
            List<FilePackage> packages = this.sender.OfType(this.room.FilePackageData).Select(m => this.client.ReadMessage<FilePackage>(m)).ToList();
            Assert.Equal(new byte[] { 1, 2, 3 }, packages.Select(p => p.Index));
            Assert.All(packages, p => Assert.Equal(projectID, p.ProjectID));
            Assert.Equal(this.data, packages.SelectMany(p => p.Data));
        }

        [Fact]
        public void CancelFromTheUploaderIsReportedAsDisrupted()
        {
            List<(string, FileTransDisrupttedType, string)> disrupted = new List<(string, FileTransDisrupttedType, string)>();
            this.fileController.FileTransferingEvents.FileTransDisruptted += (project, type, cause) => disrupted.Add((project.ProjectID, type, cause));
            this.OfferUpload("up2");
            string savePath = Path.Combine(this.folder, "report.bin");
            this.fileController.BeginReceiveFile("up2", savePath);
            this.FromAlice(this.room.FilePackageData, this.Package("up2", 1));

            this.FromAlice(this.room.CancelFileSending, new CancelFileContract("up2", false, "stopped"));

            Assert.Equal(("up2", FileTransDisrupttedType.DestCancel, "stopped"), Assert.Single(disrupted));
            Assert.Null(this.fileController.GetProject("up2"));
            Assert.False(File.Exists(savePath));
        }
    }
}
