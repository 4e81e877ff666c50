/*
 * Routes incoming file-transfer protocol messages by header type. Sending-side work goes to the
 * project registry, receiving-side work goes to the transceiver, and file request and response
 * events go to the file-transfer object. The collaborators are injected through setters and must
 * all be set before CanProcess or DispatchMessage is used. Dispatch does its work through side
 * effects and always returns null.
 */
using System;
using ESPlus.Application.FileTransfering;
using ESPlus.FileTransceiver;
using ESBasic;
using ESBasic.Helpers;

namespace FileTransferRouting
{
    abstract class FileMessageHandlerBase
    {
        /// <summary>
        /// Parses a message body into the contract type that matches the header's message type.
        /// </summary>
        protected ChannelMessages.MessageFactory MessageDecoder;
        /// <summary>
        /// Holds the message type codes that dispatch compares against; CanProcess checks
        /// membership through Contains.
        /// </summary>
        protected ESPlus.Application.FileTransfering.FileMessageTypeRoom MessageTypes;
        /// <summary>
        /// On BeginSendFile, the resume item is looked up before the project is registered for
        /// receiving. The request event then gets the file name without its path. On
        /// RejectOrAcceptFile, an unknown project ID is ignored. Otherwise the reject cause is
        /// stored before the response event. A refusal cancels sending with RejectAccepting. An
        /// acceptance stamps the start time and resumes sending from the received counts the peer
        /// reported. In both cancel messages, the peer's InnerError flag maps to DestInnerError,
        /// and anything else maps to DestCancel.
        /// </summary>
        protected MessageModels.Message DispatchMessage(MessageModels.Message message)
    { if (message.Header.MessageType == MessageTypes.BeginSendFile) { ESPlus.Application.FileTransfering.BeginSendFileContract contract = MessageDecoder.ParseBody<ESPlus.Application.FileTransfering.BeginSendFileContract>(message); ESPlus.FileTransceiver.TransferingProject project = new ESPlus.FileTransceiver.TransferingProject(contract.ProjectID, contract.IsFolder, contract.OriginPath, contract.LastUpdateTime, message.Header.DestUserID, message.Header.UserID, contract.TotalSize, false, contract.Comment); ESPlus.FileTransceiver.ResumedProjectItem resumedItem = TransferManager.GetResumedProjectItem(project); TransferManager.AddReceivingProject(project); FileTransfer.OnFileRequestReceived(contract.ProjectID, message.Header.UserID, FileHelper.GetFileNameNoPath(contract.OriginPath), contract.TotalSize, resumedItem, contract.Comment); }
else if (message.Header.MessageType == MessageTypes.RejectOrAcceptFile) { ESPlus.Application.FileTransfering.RejectOrAcceptFileContract response = MessageDecoder.ParseBody<ESPlus.Application.FileTransfering.RejectOrAcceptFileContract>(message); ESPlus.FileTransceiver.TransferingProject sendingProject = Projects.GetProject(response.ProjectID); if (sendingProject == null) return null; sendingProject.SetRejectCause(response.RejectCause); FileTransfer.OnFileResponseReceived(sendingProject, response.Agree); if (response.Agree == false) { Projects.CancelSending(response.ProjectID, (ESPlus.FileTransceiver.FileTransDisrupttedType.RejectAccepting), null); return null; } sendingProject.TimeStarted = DateTime.Now; sendingProject.IsTransfering = true; Projects.StartSending(response.ProjectID, response.ReceivedCount, response.DisrupttedFileRelativePath, response.DisrupttedFileReceivedCount); } else if (message.Header.MessageType == MessageTypes.FilePackageData) { ESPlus.FileTransceiver.FilePackage package = MessageDecoder.ParseBody<ESPlus.FileTransceiver.FilePackage>(message); TransferManager.ReceivePackage(message.Header.UserID, package); } else if (message.Header.MessageType == MessageTypes.CancelFileSending) { ESPlus.Application.FileTransfering.CancelFileContract senderCancel = MessageDecoder.ParseBody<ESPlus.Application.FileTransfering.CancelFileContract>(message); ESPlus.FileTransceiver.FileTransDisrupttedType senderCancelType = senderCancel.InnerError ? ESPlus.FileTransceiver.FileTransDisrupttedType.DestInnerError : ESPlus.FileTransceiver.FileTransDisrupttedType.DestCancel; TransferManager.CancelReceiving(senderCancel.ProjectID, senderCancelType, senderCancel.Cause); } else if (message.Header.MessageType == MessageTypes.CancelFileReceiving) { ESPlus.Application.FileTransfering.CancelFileContract receiverCancel = MessageDecoder.ParseBody<ESPlus.Application.FileTransfering.CancelFileContract>(message); ESPlus.FileTransceiver.FileTransDisrupttedType receiverCancelType = receiverCancel.InnerError ? ESPlus.FileTransceiver.FileTransDisrupttedType.DestInnerError : ESPlus.FileTransceiver.FileTransDisrupttedType.DestCancel; Projects.CancelSending(receiverCancel.ProjectID, receiverCancelType, receiverCancel.Cause); } else if (message.Header.MessageType == MessageTypes.SingleFileRevFinishedNotify) { ESPlus.Application.FileTransfering.SingleFileNotifyContract notify = MessageDecoder.ParseBody<ESPlus.Application.FileTransfering.SingleFileNotifyContract>(message); Projects.OnSingleFileReceived(notify.ProjectID); } return null; }
        /// <summary>
        /// Handles the receiving side: resume lookup, registering receiving projects, delivering
        /// packages and cancelling receives.
        /// </summary>
        protected FileTransceiverBase TransferManager;
        public bool CanProcess(int messageType) { return MessageTypes.Contains(messageType); }
        public void SetMessageTypes(ESPlus.Application.FileTransfering.FileMessageTypeRoom value)
        { MessageTypes = value; }
        public void SetMessageDecoder(ChannelMessages.MessageFactory value)
        { MessageDecoder = value; }
        public void SetTransferManager(FileTransceiverBase value)
        { TransferManager = value; }
        /// <summary>
        /// Tracks the sending projects by ID, used for lookup, start, cancel and single-file
        /// completion notices.
        /// </summary>
        protected ProjectRegistry Projects;
        public void SetProjects(ProjectRegistry value)
        { Projects = value; }
        /// <summary>
        /// Raises the file-request and file-response events for the application.
        /// </summary>
        private FileTransferBase FileTransfer;
        public void SetFileTransfer(FileTransferBase value)
        { FileTransfer = value; }
    }
}
