/*
 * Lets this side receive files whose sender is a server user, and reject or cancel such transfers.
 * Each public receive, reject and cancel method looks up the project and returns quietly if it is
 * unknown. It throws if this side is the project's sender or if the sender is not a server user,
 * and only then acts. Every outgoing message goes through the FileSender given to SetFileSender,
 * so that call must come before any method that sends.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using SelneVex;
using ESPlus.FileTransceiver;
using ESPlus.Application.FileTransfering;

namespace FileReceiving
{
    class ServerFileReceiver : AprFmHIRHpMDO3Ck7UK.TransferBase, ESPlus.Application.FileTransfering.Passive.IFileOutter, ESPlus.Application.FileTransfering.IBaseFileController, ESPlus.Application.FileTransfering.IFileController4Render
    {
        /// <summary>
        /// Set only by Initialize and read only by ReadInitialized; nothing here resets it.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Null until SetFileSender runs; SendMessage uses it without a check.
        /// </summary>
        private aX8qe8Vmdg8SVmPR65Q.FileSender fileSender;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Initialize(string instanceName)
        {
            // Runs before the flag is set, so if this call throws, ReadInitialized still returns
            // false.
            this.ic8R51D0Yo(instanceName);
            this.initialized = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReadInitialized()
        {
            return this.initialized;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFileSender(aX8qe8Vmdg8SVmPR65Q.FileSender sender) 
        {
            this.fileSender = sender;
        }

        /// <summary>
        /// Keeps no state of its own; both accessors pass straight through to TransferManager.
        /// </summary>
        public bool AutoReUploadFile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.TransferManager.AutoReUploadFile; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.TransferManager.AutoReUploadFile = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReuploadAllProjects()
        {
            // A single parameters object is built once and shared by every project re-sent in the
            // loop.
            SendingFileParas sendingFileParas = new SendingFileParas(1200, 0); 
            foreach (TransferingProject transferingProject in this.TransferManager.Ia8BKf1mcr())
            {
                // Copied to a local because a property cannot be passed by ref; whatever the call
                // writes back into it is discarded.
                string projectID = transferingProject.ProjectID;
                this.LYVRi9acMX(transferingProject.AccepterID, null, transferingProject.OriginPath, transferingProject.Comment, sendingFileParas, ref projectID); 
            }
        }

        /// <summary>
        /// The receiver argument is ignored; every message goes through fileSender with the
        /// caller's relay flag and Continue as the busy-channel action.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void SendMessage(MessageModel.BasicMessage message, ClientType? receiver, bool useServerRelay)
        {
            this.fileSender.Send(message, useServerRelay, ActionTypeOnChannelIsBusy.Continue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginReceiveFileFromServer(string savePath, string projectID, Stream stream)
        {
            // Checks run in this order: an unknown project returns silently, while a project this
            // side sends, or whose sender is not a server user, throws a looked-up message
            // formatted with projectID.
            TransferingProject receivingProject = this.FileTransferService.lxokqaLInE(projectID);
            if (receivingProject == null)
            {
                return;
            }
            if (receivingProject.IsSender)
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(7930), projectID));
            }
            if (!SelneVex.NetServer.IsServerUser(receivingProject.SenderID))
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(8018), projectID));
            }
            // This overload hands the caller's stream, not a path, to the receive call alongside
            // savePath.
            this.ieoRaL9C2K(projectID, stream, savePath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginReceiveFileFromServer(string savePath4BreakPoints, string projectID, string savePath)
        {
            TransferingProject receivingProject = this.FileTransferService.lxokqaLInE(projectID);
            if (receivingProject == null)
            {
                return;
            }
            if (receivingProject.IsSender)
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(7930), projectID));
            }
            if (!SelneVex.NetServer.IsServerUser(receivingProject.SenderID))
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(8018), projectID));
            }
            // Same checks as the stream overload; here the breakpoint path goes last, after the
            // true flag.
            this.S7TRKmAfSm(projectID, savePath, true, savePath4BreakPoints);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RejectFileFromServer(string serverInstanceName, string projectID)
        {
            TransferingProject receivingProject = this.FileTransferService.lxokqaLInE(projectID);
            if (receivingProject == null)
            {
                return;
            }
            if (receivingProject.IsSender)
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(7930), projectID));
            }
            if (!SelneVex.NetServer.IsServerUser(receivingProject.SenderID))
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(8018), projectID));
            }
            // The project is marked disrupted with RejectAccepting locally before the contract is
            // built and sent.
            this.FileTransferService.PvpkgYCjIF(projectID, FileTransDisrupttedType.RejectAccepting);
            // The contract carries this side's default client type, the projectID, false, zero and
            // an empty string, and is addressed to serverInstanceName.
            MessageModel.BasicMessage message = this.ContractClient.wW4ByTR6eO<ESPlus.Application.FileTransfering.RejectOrAcceptFileContract>(this.QJxRTPJNuP, FileOperation.RejectOrAcceptFile, new ESPlus.Application.FileTransfering.RejectOrAcceptFileContract(SelneVex.MSideHelper.DefaultClientType, projectID, false, 0UL, ""), serverInstanceName);
            this.ML5RdsnCc6(message, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelReceivingFromServer(string serverInstanceName, string projectID)
        {
            // Unlike the other methods, this looks the project up through TransferManager rather
            // than FileTransferService.
            TransferingProject receivingProject = this.TransferManager.u97k9YmfTZ(projectID);
            if (receivingProject == null)
            {
                return;
            }
            if (receivingProject.IsSender)
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(7930), projectID));
            }
            if (!SelneVex.NetServer.IsServerUser(receivingProject.SenderID))
            {
                throw new Exception(string.Format(ResourceLookup.ResourceStrings.aaWCPlSFLl(8018), projectID));
            }
            // A project not yet transferring is handed to RejectFileFromServer, which looks it up
            // again through FileTransferService and repeats the checks.
            if (!receivingProject.IsTransfering)
            {
                this.RejectFileFromServer(serverInstanceName, receivingProject.ProjectID);
                return;
            }
            ESPlus.Application.FileTransfering.CancelFileContract contract = new ESPlus.Application.FileTransfering.CancelFileContract(projectID, false, "");
            MessageModel.BasicMessage message = this.ContractClient.wW4ByTR6eO<ESPlus.Application.FileTransfering.CancelFileContract>(this.QJxRTPJNuP, FileOperation.CancelFileReceiving, contract, serverInstanceName);
            // Here the cancel message is sent before the local ActiveCancel disruption is
            // recorded, the reverse of the reject order.
            this.ML5RdsnCc6(message, false);
            this.FileTransferService.pU3k1QOgEJ(projectID, FileTransDisrupttedType.ActiveCancel, "");
        }
    }
}
