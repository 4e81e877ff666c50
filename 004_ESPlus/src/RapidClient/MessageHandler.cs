using ESBasic.Helpers;
using ESPlus.Application.FileTransfering;
using ESPlus.FileTransceiver;
using Dispatch2;
using Messages;
using Messaging.Protocol;
using Sinks;

namespace RapidClient
{
    /// <summary>
    /// Takes the messages of the file room that reach the client: offers go to the receiving
    /// manager and are reported through the file outter, as are the packages and the sender's
    /// cancel; answers, the receiver's cancel and the notice of a folder's file received whole go
    /// to the sending manager. It never replies directly.
    /// </summary>
    internal class MessageHandler : ControllerBase
    {
        private FileMessageTypeRoom messageTypeRoom;
        private ContractFactory localIdentity;
        private FileTransferService.FileTransferManager sendingManager;
        private FileTransferManagement.FileTransferManager receivingManager;
        private FileTransferOutter fileOutter;

        public void SetMessageTypeRoom(FileMessageTypeRoom messageTypeRoom)
        {
            this.messageTypeRoom = messageTypeRoom;
        }

        public void SetLocalIdentity(ContractFactory localIdentity)
        {
            this.localIdentity = localIdentity;
        }

        public void SetSendingManager(FileTransferService.FileTransferManager sendingManager)
        {
            this.sendingManager = sendingManager;
        }

        public void SetReceivingManager(FileTransferManagement.FileTransferManager receivingManager)
        {
            this.receivingManager = receivingManager;
        }

        public void SetFileOutter(FileTransferOutter fileOutter)
        {
            this.fileOutter = fileOutter;
        }

        public bool CanProcess(int messageType)
        {
            return this.messageTypeRoom.Contains(messageType);
        }

        public Message ProcessMessage(Message message)
        {
            IClientMessage header = message.GetHeader();
            int messageType = header.GetPriority();
            if (messageType == this.messageTypeRoom.BeginSendFile)
            {
                BeginSendFileContract contract = this.localIdentity.ReadMessage<BeginSendFileContract>(message);
                TransferingProject project = new TransferingProject(contract.ProjectID, contract.IsFolder, contract.OriginPath, contract.LastUpdateTime, header.GetReceiverName(), header.GetPayloadText(), contract.TotalSize, false, contract.Comment);
                project.DestClientType = header.GetClientType();
                ResumedProjectItem resumedItem = this.receivingManager.GetResumedItem(project);
                this.receivingManager.AddProject(project);
                this.fileOutter.OnFileRequestReceived(contract.ProjectID, header.GetPayloadText(), header.GetClientType(), FileHelper.GetFileNameNoPath(contract.OriginPath), contract.TotalSize, resumedItem, contract.Comment);
            }
            else if (messageType == this.messageTypeRoom.RejectOrAcceptFile)
            {
                RejectOrAcceptFileContract answer = this.localIdentity.ReadMessage<RejectOrAcceptFileContract>(message);
                TransferingProject project = this.sendingManager.GetProject(answer.ProjectID);
                if (project == null)
                {
                    return null;
                }
                if (!answer.Agree)
                {
                    this.sendingManager.DisruptTransfer(answer.ProjectID, FileTransDisrupttedType.RejectAccepting, null);
                    return null;
                }
                project.IsTransfering = true;
                this.sendingManager.StartTransfer(answer.ProjectID, header.GetClientType(), answer.ReceivedCount, answer.DisrupttedFileRelativePath, answer.DisrupttedFileReceivedCount);
            }
            else if (messageType == this.messageTypeRoom.FilePackageData)
            {
                this.receivingManager.DeliverFilePackage(header.GetPayloadText(), this.localIdentity.ReadMessage<FilePackage>(message));
            }
            else if (messageType == this.messageTypeRoom.CancelFileSending)
            {
                CancelFileContract contract = this.localIdentity.ReadMessage<CancelFileContract>(message);
                this.receivingManager.DisruptTransfer(contract.ProjectID, contract.InnerError ? FileTransDisrupttedType.DestInnerError : FileTransDisrupttedType.DestCancel, contract.Cause);
            }
            else if (messageType == this.messageTypeRoom.CancelFileReceiving)
            {
                CancelFileContract contract = this.localIdentity.ReadMessage<CancelFileContract>(message);
                this.sendingManager.DisruptTransfer(contract.ProjectID, contract.InnerError ? FileTransDisrupttedType.DestInnerError : FileTransDisrupttedType.DestCancel, contract.Cause);
            }
            else if (messageType == this.messageTypeRoom.SingleFileRevFinishedNotify)
            {
                this.sendingManager.ReleaseSession(this.localIdentity.ReadMessage<SingleFileNotifyContract>(message).ProjectID);
            }
            return null;
        }
    }
}
