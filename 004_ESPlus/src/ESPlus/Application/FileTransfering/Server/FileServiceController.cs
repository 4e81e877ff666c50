using System;
using System.IO;
using System.Linq;
using ESBasic;
using ESBasic.Loggers;
using ESPlus.FileTransceiver;
using Dispatch2;
using Messages;
using Messaging.Sending;
using SelneVex;
using FileTransferEvents;

namespace ESPlus.Application.FileTransfering.Server
{
    /// <summary>
    /// The server's file controller. It offers files to users (BeginSendFile) through the sending
    /// manager, answers the files users offer the server (BeginReceiveFile, RejectFile) through the
    /// receiving manager, and cancels either. FileMessageController hands it the offers that
    /// arrive.
    /// </summary>
    internal class FileServiceController : IFileController, IDisposable
    {
        private int port;
        private IAgileLogger logger = new EmptyAgileLogger();
        private FileTransferService.FileTransferManager transferService;
        private FileTransferManagement.FileTransferManager transferManager;
        private FileMessageTypeRoom messageTypeRoom;
        private ContractFactory identity;
        private IMessageSender forwarder;
        private string transferName;
        private FileTransferingEventsHandler fileTransferingEvents = new FileTransferingEventsHandler();

        /// <summary>
        /// port is the port of the engine this controller serves.
        /// </summary>
        public FileServiceController(int port)
        {
            this.port = port;
        }

        public event CbGeneric<ITransferingProject> FileRequestSent = delegate { };

        public event CbFileRequestReceived FileRequestReceived = delegate { };

        public void SetLogger(IAgileLogger logger)
        {
            this.logger = logger ?? new EmptyAgileLogger();
        }

        public void SetTransferService(FileTransferService.FileTransferManager transferService)
        {
            this.transferService = transferService;
            this.fileTransferingEvents.Attach(transferService);
        }

        public void SetTransferManager(FileTransferManagement.FileTransferManager transferManager)
        {
            this.transferManager = transferManager;
            this.fileTransferingEvents.Attach(transferManager);
        }

        public void SetMessageTypeRoom(FileMessageTypeRoom messageTypeRoom)
        {
            this.messageTypeRoom = messageTypeRoom;
        }

        public void SetIdentity(ContractFactory identity)
        {
            this.identity = identity;
        }

        public void SetForwarder(IMessageSender forwarder)
        {
            this.forwarder = forwarder;
        }

        /// <summary>
        /// The ID the server's file messages go out under.
        /// </summary>
        public void SetTransferName(string transferName)
        {
            this.transferName = transferName;
        }

        /// <summary>
        /// The events of both managers: the files the server sends and the files it receives.
        /// </summary>
        public IFileTransferingEvents FileTransferingEvents
        {
            get { return this.fileTransferingEvents; }
        }

        public ITransferingProject GetProject(string projectID)
        {
            TransferingProject project = this.transferService.GetProject(projectID);
            return project ?? this.transferManager.FindProject(projectID);
        }

        /// <summary>
        /// Offers the file or folder to the device of the user; the transfer starts when it
        /// accepts.
        /// </summary>
        public void BeginSendFile(string accepterID, ClientType accepterType, string fileOrDirPath, string comment, out string projectID)
        {
            projectID = Guid.NewGuid().ToString();
            BeginSendFileContract contract = BeginSendFileContract.Describe(projectID, fileOrDirPath, comment, ClientType.ServerSide);
            this.transferService.AddSendingProject(accepterID, fileOrDirPath, contract.IsFolder, contract.TotalSize, contract.LastUpdateTime, projectID, null, comment);
            TransferingProject project = this.transferService.GetProject(projectID);
            project.DestClientType = accepterType;
            this.Send(accepterID, accepterType, this.messageTypeRoom.BeginSendFile, contract);
            this.FileRequestSent(project);
        }

        public void BeginSendFile(string accepterID, string fileOrDirPath, string comment, out string projectID)
        {
            this.BeginSendFile(accepterID, MSideHelper.DefaultClientType, fileOrDirPath, comment, out projectID);
        }

        /// <summary>
        /// Accepts a file a user offered and starts receiving it into savePath. It goes on from an
        /// earlier cut-off transfer of the same file when that was being saved to the same path.
        /// </summary>
        public void BeginReceiveFile(string projectID, string savePath)
        {
            TransferingProject project = this.transferManager.GetProject(projectID);
            if (project == null)
            {
                return;
            }
            project.LocalSavePath = savePath;
            project.IsTransfering = true;
            ResumedProjectItem resumedItem = this.transferManager.GetResumedItem(project);
            bool resume = resumedItem != null && resumedItem.LocalSavePath == savePath;
            this.transferManager.StartTransfer(project, resumedItem, resume);

            RejectOrAcceptFileContract contract = new RejectOrAcceptFileContract(projectID, true, 0, null);
            if (resume)
            {
                contract = new RejectOrAcceptFileContract(projectID, true, resumedItem.ReceivedCount, resumedItem.RelativePath);
                contract.DisrupttedFileReceivedCount = resumedItem.DisruptedFileOffset;
            }
            this.Send(project.SenderID, project.DestClientType, this.messageTypeRoom.RejectOrAcceptFile, contract);
        }

        public void RejectFile(string projectID)
        {
            TransferingProject project = this.transferManager.GetProject(projectID);
            if (project == null)
            {
                return;
            }
            this.transferManager.DisruptProject(projectID, FileTransDisrupttedType.RejectAccepting);
            this.Send(project.SenderID, project.DestClientType, this.messageTypeRoom.RejectOrAcceptFile, new RejectOrAcceptFileContract(projectID, false, 0, null));
        }

        /// <summary>
        /// Stops a transfer the server sends or receives and tells the user's side. An offer not
        /// yet answered by the server is rejected.
        /// </summary>
        public void CancelTransfering(string projectID)
        {
            TransferingProject sendingProject = this.transferService.GetProject(projectID);
            if (sendingProject != null)
            {
                this.Send(sendingProject.AccepterID, sendingProject.DestClientType, this.messageTypeRoom.CancelFileSending, new CancelFileContract(projectID, false, null));
                this.transferService.DisruptTransfer(projectID, FileTransDisrupttedType.ActiveCancel, null);
                return;
            }

            TransferingProject receivingProject = this.transferManager.FindProject(projectID);
            if (receivingProject == null)
            {
                return;
            }
            if (!receivingProject.IsTransfering)
            {
                this.RejectFile(projectID);
                return;
            }
            this.Send(receivingProject.SenderID, receivingProject.DestClientType, this.messageTypeRoom.CancelFileReceiving, new CancelFileContract(projectID, false, null));
            this.transferManager.DisruptTransfer(projectID, FileTransDisrupttedType.ActiveCancel, null);
        }

        internal void OnFileRequestReceived(string projectID, string senderID, ClientType senderType, string fileName, ulong totalSize, ResumedProjectItem resumedFileItem, string comment)
        {
            this.FileRequestReceived(projectID, senderID, senderType, fileName, totalSize, resumedFileItem, comment);
        }

        private void Send<TContract>(string userID, ClientType clientType, int messageType, TContract contract) where TContract : class
        {
            Message message = this.identity.CreateMessage<TContract>(this.transferName, messageType, contract, userID);
            this.forwarder.SendMessage(false, message, clientType, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// The server stops: the transfers still running end as SelfOffline.
        /// </summary>
        public void Dispose()
        {
            this.transferService.DisruptAllTransfers();
            this.transferManager.DisruptAllTransfers();
        }
    }
}
