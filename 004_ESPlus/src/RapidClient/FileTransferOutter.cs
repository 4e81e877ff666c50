using System;
using System.IO;
using System.Linq;
using Dispatch2;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.Threading.Engines;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.FileTransceiver;
using Messages;
using ResourceLookup;
using SelneVex;
using FileTransferEvents;

namespace RapidClient
{
    /// <summary>
    /// The client's file controller. It offers files to the server or to a user (BeginSendFile)
    /// through the sending manager, answers the files offered to this client (BeginReceiveFile,
    /// RejectFile and their FromServer forms) through the receiving manager, and cancels either.
    /// The file room's MessageHandler hands it the offers that arrive. Every few seconds (the zero
    /// speed span) it has both managers check that their transfers still move.
    /// </summary>
    internal class FileTransferOutter : IFileOutter, IEngineActor, IDisposable
    {
        private int checkZeroSpeedSpanInSecs;
        private IAgileLogger logger = new EmptyAgileLogger();
        private FileMessageTypeRoom messageTypeRoom;
        private ContractFactory localIdentity;
        private Transport2.MessageChannel channel;
        private FileTransferManagement.FileTransferManager receivingManager;
        private FileTransferService.FileTransferManager sendingManager;
        private string loginID;
        private AgileCycleEngine zeroSpeedEngine;
        private FileTransferingEventsHandler fileTransferingEvents = new FileTransferingEventsHandler();

        public event CbGeneric<ITransferingProject> FileRequestSent = delegate { };

        public event CbFileRequestReceived FileRequestReceived = delegate { };

        public void SetCheckZeroSpeedSpan(int spanInSecs)
        {
            this.checkZeroSpeedSpanInSecs = spanInSecs;
        }

        public void SetLogger(IAgileLogger logger)
        {
            this.logger = logger ?? new EmptyAgileLogger();
        }

        public void SetMessageTypeRoom(FileMessageTypeRoom messageTypeRoom)
        {
            this.messageTypeRoom = messageTypeRoom;
        }

        public void SetLocalIdentity(ContractFactory localIdentity)
        {
            this.localIdentity = localIdentity;
        }

        public void SetChannel(Transport2.MessageChannel channel)
        {
            this.channel = channel;
        }

        /// <summary>
        /// Each file of a folder received whole is reported to its sender; a file this client
        /// receives that fails on this side is cancelled at the sender too.
        /// </summary>
        public void SetReceivingManager(FileTransferManagement.FileTransferManager receivingManager)
        {
            this.receivingManager = receivingManager;
            this.fileTransferingEvents.Attach(receivingManager);
            this.receivingManager.AddProjectIdHandler(this.OnSingleFileReceived);
            this.receivingManager.FileTransDisruptted += this.OnReceivingDisruptted;
        }

        /// <summary>
        /// A file this client sends that fails on this side is cancelled at the receiver too.
        /// </summary>
        public void SetSendingManager(FileTransferService.FileTransferManager sendingManager)
        {
            this.sendingManager = sendingManager;
            this.fileTransferingEvents.Attach(sendingManager);
            this.sendingManager.FileTransDisruptted += this.OnSendingDisruptted;
        }

        /// <summary>
        /// loginID is the ID this client's file messages go out under. A zero speed span of zero or
        /// less turns the speed check off.
        /// </summary>
        public void Initialize(string loginID)
        {
            this.loginID = loginID;
            this.zeroSpeedEngine = new AgileCycleEngine(this);
            this.zeroSpeedEngine.DetectSpanInSecs = this.checkZeroSpeedSpanInSecs;
            if (this.checkZeroSpeedSpanInSecs > 0)
            {
                this.zeroSpeedEngine.Start();
            }
        }

        public bool EngineAction()
        {
            this.receivingManager.ResumeAllTransfers();
            this.sendingManager.RefreshAllSessions();
            return true;
        }

        public bool AutoReUploadFile
        {
            get { return this.sendingManager.AutoReUploadFile; }
            set { this.sendingManager.AutoReUploadFile = value; }
        }

        /// <summary>
        /// The events of both managers: the files this client sends and the files it receives.
        /// </summary>
        public IFileTransferingEvents FileTransferingEvents
        {
            get { return this.fileTransferingEvents; }
        }

        public ITransferingProject GetProject(string projectID)
        {
            TransferingProject project = this.sendingManager.GetProject(projectID);
            return project ?? this.receivingManager.FindProject(projectID);
        }

        /// <summary>
        /// Offers the file or folder to the user (or to the server, under its ID); the transfer
        /// starts when the receiver accepts.
        /// </summary>
        public void BeginSendFile(string accepterID, string fileOrDirPath, string comment, out string projectID)
        {
            projectID = Guid.NewGuid().ToString();
            this.OfferFile(accepterID, fileOrDirPath, comment, null, projectID);
        }

        private void OfferFile(string accepterID, string fileOrDirPath, string comment, SendingFileParas paras, string projectID)
        {
            BeginSendFileContract contract = BeginSendFileContract.Describe(projectID, fileOrDirPath, comment, MSideHelper.DefaultClientType);
            this.sendingManager.AddSendingProject(accepterID, fileOrDirPath, contract.IsFolder, contract.TotalSize, contract.LastUpdateTime, projectID, paras, comment);
            TransferingProject project = this.sendingManager.GetProject(projectID);
            this.Send(accepterID, this.messageTypeRoom.BeginSendFile, contract);
            this.FileRequestSent(project);
        }

        /// <summary>
        /// After a relogon the uploads that the drop paused are offered again, all with the same
        /// fixed sending parameters, when AutoReUploadFile is on.
        /// </summary>
        public void OnReconnected()
        {
            SendingFileParas paras = new SendingFileParas { FilePackageSize = 1200, SendingSpanInMSecs = 0 };
            foreach (TransferingProject project in this.sendingManager.TakePausedProjects())
            {
                this.OfferFile(project.AccepterID, project.OriginPath, project.Comment, paras, project.ProjectID);
            }
        }

        /// <summary>
        /// Accepts a file offered to this client and starts receiving it into savePath. It goes on
        /// from an earlier cut-off transfer of the same file when that was being saved to the same
        /// path.
        /// </summary>
        public void BeginReceiveFile(string projectID, string savePath)
        {
            TransferingProject project = this.receivingManager.GetProject(projectID);
            if (project == null)
            {
                return;
            }
            this.StartReceiving(project, savePath, null, project.SenderID);
        }

        public void BeginReceiveFileFromServer(string serverToken, string projectID, Stream saveStream)
        {
            TransferingProject project = this.GetProjectFromServer(projectID);
            if (project == null)
            {
                return;
            }
            this.StartReceiving(project, null, saveStream, serverToken);
        }

        public void BeginReceiveFileFromServer(string serverToken, string projectID, string savePath)
        {
            TransferingProject project = this.GetProjectFromServer(projectID);
            if (project == null)
            {
                return;
            }
            this.StartReceiving(project, savePath, null, serverToken);
        }

        private void StartReceiving(TransferingProject project, string savePath, Stream saveStream, string senderID)
        {
            project.LocalSavePath = savePath;
            project.LocalSaveStream = saveStream;
            project.IsTransfering = true;
            ResumedProjectItem resumedItem = this.receivingManager.GetResumedItem(project);
            bool resume = resumedItem != null && resumedItem.LocalSavePath == savePath;
            this.receivingManager.StartTransfer(project, resumedItem, resume);

            RejectOrAcceptFileContract contract = new RejectOrAcceptFileContract(project.ProjectID, true, 0, null);
            if (resume)
            {
                contract = new RejectOrAcceptFileContract(project.ProjectID, true, resumedItem.ReceivedCount, resumedItem.RelativePath);
                contract.DisrupttedFileReceivedCount = resumedItem.DisruptedFileOffset;
            }
            this.Send(senderID, this.messageTypeRoom.RejectOrAcceptFile, contract);
        }

        /// <summary>
        /// The project of an offer still waiting for an answer; one this client sends, or one a
        /// user (not the server) sent, throws.
        /// </summary>
        private TransferingProject GetProjectFromServer(string projectID)
        {
            TransferingProject project = this.receivingManager.GetProject(projectID);
            if (project == null)
            {
                return null;
            }
            this.CheckSentByServer(project);
            return project;
        }

        private void CheckSentByServer(TransferingProject project)
        {
            if (project.IsSender)
            {
                throw new Exception(string.Format(ResourceStrings.aaWCPlSFLl(7930), project.ProjectID));
            }
            if (!NetServer.IsServerUser(project.SenderID))
            {
                throw new Exception(string.Format(ResourceStrings.aaWCPlSFLl(8018), project.ProjectID));
            }
        }

        public void RejectFile(string projectID)
        {
            TransferingProject project = this.receivingManager.GetProject(projectID);
            if (project == null)
            {
                return;
            }
            this.Reject(project, project.SenderID);
        }

        public void RejectFileFromServer(string serverToken, string projectID)
        {
            TransferingProject project = this.GetProjectFromServer(projectID);
            if (project == null)
            {
                return;
            }
            this.Reject(project, serverToken);
        }

        private void Reject(TransferingProject project, string senderID)
        {
            this.receivingManager.DisruptProject(project.ProjectID, FileTransDisrupttedType.RejectAccepting);
            this.Send(senderID, this.messageTypeRoom.RejectOrAcceptFile, new RejectOrAcceptFileContract(project.ProjectID, false, 0, null));
        }

        /// <summary>
        /// Stops a transfer this client sends or receives and tells the other side. An offer not
        /// yet answered by this client is rejected.
        /// </summary>
        public void CancelTransfering(string projectID)
        {
            TransferingProject sendingProject = this.sendingManager.GetProject(projectID);
            if (sendingProject != null)
            {
                this.Send(sendingProject.AccepterID, this.messageTypeRoom.CancelFileSending, new CancelFileContract(projectID, false, null));
                this.sendingManager.DisruptTransfer(projectID, FileTransDisrupttedType.ActiveCancel, null);
                return;
            }

            TransferingProject receivingProject = this.receivingManager.FindProject(projectID);
            if (receivingProject == null)
            {
                return;
            }
            this.CancelReceiving(receivingProject, receivingProject.SenderID);
        }

        public void CancelReceivingFromServer(string serverToken, string projectID)
        {
            TransferingProject project = this.receivingManager.FindProject(projectID);
            if (project == null)
            {
                return;
            }
            this.CheckSentByServer(project);
            this.CancelReceiving(project, serverToken);
        }

        private void CancelReceiving(TransferingProject project, string senderID)
        {
            if (!project.IsTransfering)
            {
                this.Reject(project, senderID);
                return;
            }
            this.Send(senderID, this.messageTypeRoom.CancelFileReceiving, new CancelFileContract(project.ProjectID, false, null));
            this.receivingManager.DisruptTransfer(project.ProjectID, FileTransDisrupttedType.ActiveCancel, null);
        }

        internal void OnFileRequestReceived(string projectID, string senderID, ClientType senderType, string fileName, ulong totalSize, ResumedProjectItem resumedFileItem, string comment)
        {
            this.FileRequestReceived(projectID, senderID, senderType, fileName, totalSize, resumedFileItem, comment);
        }

        private void OnSingleFileReceived(string projectID)
        {
            TransferingProject project = this.receivingManager.FindProject(projectID);
            if (project == null)
            {
                return;
            }
            SingleFileNotifyContract contract = new SingleFileNotifyContract();
            contract.ProjectID = projectID;
            this.Send(project.SenderID, this.messageTypeRoom.SingleFileRevFinishedNotify, contract);
        }

        private void OnSendingDisruptted(ITransferingProject transferingProject, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (disrupttedType == FileTransDisrupttedType.InnerError)
            {
                this.Send(((TransferingProject)transferingProject).DestUserID, this.messageTypeRoom.CancelFileSending, new CancelFileContract(transferingProject.ProjectID, true, cause));
            }
        }

        private void OnReceivingDisruptted(ITransferingProject transferingProject, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (disrupttedType == FileTransDisrupttedType.InnerError)
            {
                this.Send(((TransferingProject)transferingProject).DestUserID, this.messageTypeRoom.CancelFileReceiving, new CancelFileContract(transferingProject.ProjectID, true, cause));
            }
        }

        private void Send<TContract>(string userID, int messageType, TContract contract) where TContract : class
        {
            Message message = this.localIdentity.CreateMessage<TContract>(this.loginID, messageType, contract, userID);
            this.channel.Send(message, false, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Stops the speed check; the engine disrupts the transfers itself.
        /// </summary>
        public void Dispose()
        {
            if (this.zeroSpeedEngine != null)
            {
                this.zeroSpeedEngine.Stop();
            }
        }
    }
}
