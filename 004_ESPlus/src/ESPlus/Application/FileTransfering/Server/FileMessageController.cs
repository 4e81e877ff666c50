using ESBasic.Helpers;
using ESPlus.FileTransceiver;
using Dispatch2;
using Messages;
using Messaging.Protocol;
using Messaging.Sending;
using SelneVex;
using Sinks;

namespace ESPlus.Application.FileTransfering.Server
{
    /// <summary>
    /// Takes the messages of the file room. A message for another user is passed on to that user;
    /// one for the server goes to the manager of its side: offers, packages and the sender's
    /// cancel to the receiving manager, answers, the receiver's cancel and the notice of a folder's
    /// file received whole to the sending manager. It never replies directly.
    /// </summary>
    internal class FileMessageController : ControllerBase
    {
        private FileMessageTypeRoom messageTypeRoom;
        private IMessageSender forwarder;
        private ContractFactory identity;
        private FileTransferService.FileTransferManager transferService;
        private FileTransferManagement.FileTransferManager transferManager;
        private FileServiceController fileController;

        public void SetMessageTypeRoom(FileMessageTypeRoom messageTypeRoom)
        {
            this.messageTypeRoom = messageTypeRoom;
        }

        public void SetForwarder(IMessageSender forwarder)
        {
            this.forwarder = forwarder;
        }

        public void SetIdentity(ContractFactory identity)
        {
            this.identity = identity;
        }

        /// <summary>
        /// A file the server sends that fails on this side is cancelled at the receiver too.
        /// </summary>
        public void SetTransferService(FileTransferService.FileTransferManager transferService)
        {
            this.transferService = transferService;
            this.transferService.FileTransDisruptted += this.OnSendingDisruptted;
        }

        /// <summary>
        /// Each file of a folder received whole is reported to its sender; a file the server
        /// receives that fails on this side is cancelled at the sender too.
        /// </summary>
        public void SetTransferManager(FileTransferManagement.FileTransferManager transferManager)
        {
            this.transferManager = transferManager;
            this.transferManager.AddProjectIdHandler(this.OnSingleFileReceived);
            this.transferManager.FileTransDisruptted += this.OnReceivingDisruptted;
        }

        public void SetFileController(FileServiceController fileController)
        {
            this.fileController = fileController;
        }

        public bool CanProcess(int messageType)
        {
            return this.messageTypeRoom.Contains(messageType);
        }

        public Message ProcessMessage(Message message)
        {
            IClientMessage header = message.GetHeader();
            if (!NetServer.IsServerUser(header.GetReceiverName()))
            {
                this.forwarder.SendMessage(false, message, null, ActionTypeOnChannelIsBusy.Continue);
                return null;
            }

            int messageType = header.GetPriority();
            if (messageType == this.messageTypeRoom.BeginSendFile)
            {
                BeginSendFileContract contract = this.identity.ReadMessage<BeginSendFileContract>(message);
                TransferingProject project = new TransferingProject(contract.ProjectID, contract.IsFolder, contract.OriginPath, contract.LastUpdateTime, header.GetReceiverName(), header.GetPayloadText(), contract.TotalSize, false, contract.Comment);
                project.DestClientType = header.GetClientType();
                ResumedProjectItem resumedItem = this.transferManager.GetResumedItem(project);
                this.transferManager.AddProject(project);
                this.fileController.OnFileRequestReceived(contract.ProjectID, header.GetPayloadText(), header.GetClientType(), FileHelper.GetFileNameNoPath(contract.OriginPath), contract.TotalSize, resumedItem, contract.Comment);
            }
            else if (messageType == this.messageTypeRoom.RejectOrAcceptFile)
            {
                RejectOrAcceptFileContract answer = this.identity.ReadMessage<RejectOrAcceptFileContract>(message);
                TransferingProject project = this.transferService.GetProject(answer.ProjectID);
                if (project == null)
                {
                    return null;
                }
                if (!answer.Agree)
                {
                    this.transferService.DisruptTransfer(answer.ProjectID, FileTransDisrupttedType.RejectAccepting, null);
                    return null;
                }
                project.IsTransfering = true;
                this.transferService.StartTransfer(answer.ProjectID, header.GetClientType(), answer.ReceivedCount, answer.DisrupttedFileRelativePath, answer.DisrupttedFileReceivedCount);
            }
            else if (messageType == this.messageTypeRoom.FilePackageData)
            {
                this.transferManager.DeliverFilePackage(header.GetPayloadText(), this.identity.ReadMessage<FilePackage>(message));
            }
            else if (messageType == this.messageTypeRoom.CancelFileSending)
            {
                CancelFileContract contract = this.identity.ReadMessage<CancelFileContract>(message);
                this.transferManager.DisruptTransfer(contract.ProjectID, contract.InnerError ? FileTransDisrupttedType.DestInnerError : FileTransDisrupttedType.DestCancel, contract.Cause);
            }
            else if (messageType == this.messageTypeRoom.CancelFileReceiving)
            {
                CancelFileContract contract = this.identity.ReadMessage<CancelFileContract>(message);
                this.transferService.DisruptTransfer(contract.ProjectID, contract.InnerError ? FileTransDisrupttedType.DestInnerError : FileTransDisrupttedType.DestCancel, contract.Cause);
            }
            else if (messageType == this.messageTypeRoom.SingleFileRevFinishedNotify)
            {
                this.transferService.ReleaseSession(this.identity.ReadMessage<SingleFileNotifyContract>(message).ProjectID);
            }
            return null;
        }

        private void OnSingleFileReceived(string projectID)
        {
            TransferingProject project = this.transferManager.FindProject(projectID);
            if (project == null)
            {
                return;
            }
            SingleFileNotifyContract contract = new SingleFileNotifyContract();
            contract.ProjectID = projectID;
            this.Send(project.AccepterID, project.SenderID, project.DestClientType, this.messageTypeRoom.SingleFileRevFinishedNotify, contract);
        }

        private void OnSendingDisruptted(ITransferingProject transferingProject, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (disrupttedType == FileTransDisrupttedType.InnerError)
            {
                TransferingProject project = (TransferingProject)transferingProject;
                this.Send(project.SenderID, project.AccepterID, project.DestClientType, this.messageTypeRoom.CancelFileSending, new CancelFileContract(project.ProjectID, true, cause));
            }
        }

        private void OnReceivingDisruptted(ITransferingProject transferingProject, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (disrupttedType == FileTransDisrupttedType.InnerError)
            {
                TransferingProject project = (TransferingProject)transferingProject;
                this.Send(project.AccepterID, project.SenderID, project.DestClientType, this.messageTypeRoom.CancelFileReceiving, new CancelFileContract(project.ProjectID, true, cause));
            }
        }

        private void Send<TContract>(string serverID, string userID, ClientType clientType, int messageType, TContract contract) where TContract : class
        {
            Message message = this.identity.CreateMessage<TContract>(serverID, messageType, contract, userID);
            this.forwarder.SendMessage(false, message, clientType, ActionTypeOnChannelIsBusy.Continue);
        }
    }
}
