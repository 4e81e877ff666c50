/*
 * Client-side controller that receives files from the server and can restart its own unfinished
 * transfers. Call Initialize first. SetSender supplies the channel that SendMessage writes to, so
 * it must be set before any reject, cancel or resend. Each receive, reject or cancel call first
 * looks up the project and returns silently if it is unknown. It throws if this side is the
 * project's sender or if the sender is not a server user. Reject and cancel build a contract
 * message and send it over the channel.
 */
using System;
using System.IO;

using ESPlus.Application.FileTransfering;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.FileTransceiver;

using Channels2;
using MessageModels;
using FileTransferCore;

namespace FileTransfer.Controllers
{
    /// <summary>
    /// 客户端端文件控制器.
    /// </summary>
    internal class FileTransferController : FileTransferBase, IFileOutter, IBaseFileController, IFileController4Render
    {
        /// <summary>
        /// Set only by Initialize and never cleared here, so IsInitialized stays true once set.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// Null until SetSender is called; SendMessage uses it without a null check.
        /// </summary>
        private MessageSender clientChannel;
      
        public virtual void Initialize(string dirForRecvingFile)
        {                                    
            // Base setup runs before the flag is set, so if it throws, IsInitialized stays false.
            this.BaseInitialize(dirForRecvingFile);
            isStarted = true;
        }

        public bool IsInitialized//是否已经启动
        {
            get { return isStarted; }
        }

        public void SetSender(MessageSender clientChannel)   
        {
            this.clientChannel = clientChannel;
        }

        /// <summary>
        /// Reads and writes the transfer manager's setting directly; no local copy is kept.
        /// </summary>
        public bool AutoReUploadFile 
        {
            get { return this.TransferManager.AutoReUploadFile; }
            set { this.TransferManager.AutoReUploadFile = value; }
        }

        public void ResendPendingProjects()//重启文件传输
        {
            // One parameter object is shared by every project restarted in this loop.
            var paras = new ESPlus.FileTransceiver.SendingFileParas(1200, 0);
            foreach (var obj in this.TransferManager.GetTransferingProjects())
            {
                // A property cannot be passed by ref, so the ID is copied to a local for
                // StartNewWork.
                var projID = obj.ProjectID;
                this.StartNewWork(obj.AccepterID, obj.OriginPath, obj.Comment,paras, ref projID);
            }
        }

        #region BaseFileController

        protected override void SendMessage(Message msg, bool sendByOriginSyncAccepter)//发送消息
        {
            // Every message goes out with the Continue busy-channel action; the accepter flag is
            // passed through unchanged.
            this.clientChannel.Send(msg, sendByOriginSyncAccepter, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }
        #endregion

        #region  下载文件

        /// <summary>
        /// Received data is written to the caller's stream rather than to a file path.
        /// </summary>
        public void BeginReceiveFileFromServer(string saveFileName, string projectID, Stream outputStream)//当文件打开后继续下载
        {
            var proj = this.TransferRegistry.GetTransferingProject(projectID);            
            if (null == proj) return;
            // A sender-side project and a non-server sender throw the same "not in client"
            // message.
            if (proj.IsSender) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));
            if (!SelneVex.NetServer.IsServerUser(proj.SenderID)) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));

            this.StartReceiving(projectID, outputStream, saveFileName);
        }

        public void BeginReceiveFileFromServer(string saveFileName, string projectID, string fileName)//当文件打开后继续下载
        {
            var proj = this.TransferRegistry.GetTransferingProject(projectID);            
            if (null == proj) return;
            if (proj.IsSender) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));
            if (!SelneVex.NetServer.IsServerUser(proj.SenderID)) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));

            // Same checks as the stream overload, but writes to the named file and passes true to
            // the render variant.
            this.StartReceiving4Render(projectID, fileName, true, saveFileName);
        }

        public void RejectFileFromServer(string args, string projectID)
        {
            var proj = this.TransferRegistry.GetTransferingProject(projectID);          //工程不存在 直接返回
            if (null == proj) return;
            if (proj.IsSender) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));
            if (!SelneVex.NetServer.IsServerUser(proj.SenderID)) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));

            //拒绝接受文件 从队列中移除
            this.TransferRegistry.RemoveRecievingProject(projectID);

            // The project is removed before this rejection is built, so it is gone locally even if
            // sending fails.
            var request = new RejectOrAcceptFileContract(projectID, false, 0, "");   
            var realMsg = ContractInvoker.Pact<RejectOrAcceptFileContract>(this.contractHelper, FileServiceMethods.RejectOrAcceptFile, request, args);
            this.SendMessage(realMsg, false);
        }

        public void CancelReceivingFromServer(string args, string projectID)
        {
            var proj = this.TransferManager.GetTransferingProject(projectID);          //工程不存在 直接返回
            if (null == proj) return;
            if (proj.IsSender) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));
            if (!SelneVex.NetServer.IsServerUser(proj.SenderID)) throw new Exception(string.Format(FileTransferingLang.projectIsNotExitsInClient, projectID));
            // A project that is not yet transferring counts as unaccepted, so it is rejected
            // instead of cancelled.
            if (!proj.IsTransfering)
            {  
                this.RejectFileFromServer(args, proj.ProjectID);
            }
            else
            {
                var request = new CancelFileContract(projectID, false, "");  
                var realMsg = ContractInvoker.Pact<CancelFileContract>(this.contractHelper, FileServiceMethods.CancelFileReceiving, request, args);
                this.SendMessage(realMsg, false);

                // The cancel message is sent first, then the project is removed with the
                // ActiveCancel reason.
                this.TransferRegistry.RemoveRecievingProject(projectID, FileTransDisrupttedType.ActiveCancel, "");//直接删除工程
            }
        }
        #endregion
    }
}
