using System;
using System.Collections.Generic;
using ESBasic.Loggers;
using ESBasic;
using ESPlus.DataSplitting;
using ESPlus.FileTransceiver;
using ESPlus.P2P;
using ESBasic.ObjectManagement.Managers;

namespace FileTransfer5
{
    class FileTransferManager : FileTransceiverBase, IFileTransferingEvents, IDisposable
    {
        public static string TempFolder = EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(5932);


        IObjectManager<string, FileTransferer> transferers;
        private IObjectManager<string, TransferingProject> transferingProjects;
        private IObjectManager<string, TransferingProject> pendingProjects;
        ResumedItemStore resumedItemStore;
        private IAgileLogger logger = new EmptyAgileLogger();

        public event CbGeneric<ITransferingProject> FileResumedTransStarted;
        public event CbFileSendedProgress FileTransProgress = delegate { };
        public event CbGeneric<ITransferingProject> FileTransCompleted = delegate { };
        public event CbGeneric<ITransferingProject, FileTransDisrupttedType> FileTransDisruptted = delegate { };
        public event CbGeneric<ITransferingProject> FileTransStarted = delegate { };
        public event CbGeneric<ITransferingProject> FileTransPaused = delegate { };

        #region 对外的属性方法

        public void SetLogger(IAgileLogger agileLogger)
        {
            this.logger = agileLogger != null ? agileLogger : new EmptyAgileLogger();
        }

        public int TTL4ResumedFileItem { get { return this.resumedItemStore.TTL4ResumedFileItem; } set { this.resumedItemStore.TTL4ResumedFileItem = value; } }

        #endregion

        #region 错误事件


        private CbGeneric<string> errorOccurred;

        public void AddProjectIdCallback(CbGeneric<string> handler)
        {
            this.errorOccurred += handler;
        }

        public void RemoveProjectIdCallback(CbGeneric<string> handler)
        {
            this.errorOccurred -= handler;
        }
        #endregion

        #region 获取指定的项目
        public void AddSendingProject(TransferingProject project)
        {
            this.pendingProjects.Add(project.ProjectID, project);        //添加到等待叉确认的集合中
        }

        public void RejectProject(string projectID)
        {
            TransferingProject project = this.pendingProjects.Get(projectID);
            if (project != null)
            {
                this.pendingProjects.Remove(projectID);
                this.FileTransDisruptted(project, FileTransDisrupttedType.RejectAccepting);
            }
        }

        public TransferingProject GetSendingProject(string projectID)
        {
            return this.pendingProjects.Get(projectID);
        }       

        #endregion

        public ResumedProjectItem GetResumedItem(TransferingProject project)
        {
            return this.resumedItemStore.GetResumedItem(project);
        }

        public void BeginFileTransfer(TransferingProject project, ResumedProjectItem resumedItem, bool resume)
        {
            this.pendingProjects.Remove(project.ProjectID);
            bool exists = this.transferingProjects.Contains(project.ProjectID);
            if (exists)
            {
                return;
            }
            this.transferingProjects.Add(project.ProjectID, project);

            bool isResumed = resume && resumedItem != null;
            FileTransferer transferer = null;
            if (project.IsFolder)  //文件夹
            {
                FolderTransfer.FolderTransferHandler handler;
                if (isResumed)
                {
                    handler = new FolderTransfer.FolderTransferHandler(this.logger, project.ProjectID, FileTransferManager.TempFolder, resumedItem);
                }
                else
                {
                    handler = new FolderTransfer.FolderTransferHandler(this.logger, project.ProjectID, project.LocalSavePath, project.TotalSize, FileTransferManager.TempFolder);
                }
                handler.AddCompletedCallback(new CbGeneric<string>(this.RaiseErrorOccurred));
                transferer = handler;
            }
            else
            {
                if (project.LocalSaveStream == null)
                {
                    if (isResumed)
                    {
                        transferer = new FileTransfer4.FileSendTask(this.logger, project.ProjectID, resumedItem);
                    }
                    else
                    {
                        transferer = new FileTransfer4.FileSendTask(this.logger, project.ProjectID, project.LocalSavePath, project.TotalSize, FileTransferManager.TempFolder);
                    }
                }
                else
                {
                    transferer = new FileTransfer.FileSender(this.logger, project.ProjectID, project.LocalSaveStream, project.TotalSize);
                }                
            }
            transferer.FileTransCompleted += new CbGeneric<string>(this.OnTransCompleted);
            transferer.FileTransDisruptted += new CbFileTransDisruptted(this.OnTransDisruptted);
            transferer.FileTransProgress += new CbFileSendedProgress(this.OnTransProgress);

            this.transferers.Add(project.ProjectID, transferer);

            this.resumedItemStore.RemoveItem(resumedItem, !isResumed);

            if (isResumed)
            {
                this.FileResumedTransStarted(project);
            }
            else
            {
                this.FileTransStarted(project);
            }
        }


        private void RaiseErrorOccurred(string message)
        {
            if (this.errorOccurred != null)
            {
                this.errorOccurred(message);
            }
        }

        /// <summary>
        /// 根据ID获取传输项目
        /// </summary>
        public TransferingProject FindProject(string projectID)
        {
            TransferingProject project = this.transferingProjects.Get(projectID);
            if (project == null)
            {
                project = this.pendingProjects.Get(projectID);
            }
            return project;
        }

        /// <summary>
        /// 可以根据此方法，获取进度
        /// </summary>
        /// <param name="projectID">项目ID</param>
        public FileTransferingProgress GetTransferProgress(string projectID)
        {
            FileTransferer transferer = this.transferers.Get(projectID);
            if (transferer == null)
            {
                return null;
            }
            return transferer.GetProgress();
        }

        /// <summary>
        /// 接收端设置一个文件包数据
        /// </summary>
        /// <param name="projectID">项目ID</param>
        /// <param name="package">文件文件数据包</param>
        public void ProcessFilePackage(string projectID, FilePackage package)
        {
            FileTransferer transferer = this.transferers.Get(package.ProjectID);
            if (transferer != null)
            {
                transferer.ReceivePackage(package);
            }
        }

        public void DisruptProject(string projectID, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (this.pendingProjects.Contains(projectID))
            {
                TransferingProject project = this.pendingProjects.Get(projectID);
                project.SetDisruptedCause(cause);
                this.pendingProjects.Remove(projectID);
                this.FileTransDisruptted(project, disrupttedType);
                return;
            }

            FileTransferer transferer = this.transferers.Get(projectID);
            if (transferer != null)
            {
                transferer.AbortTransfer(disrupttedType, false, cause);
                return;
            }

            if (this.transferingProjects.Contains(projectID))
            {
                this.transferingProjects.Remove(projectID);
            }
        }

        public void OnSelfOffline()
        {
            List<string> list = this.transferers.GetKeyList();
            foreach (string projectID in list)
            {
                this.DisruptProject(projectID, FileTransDisrupttedType.SelfOffline, null);
            }
        }

        public void OnDestOffline(string destID)
        {
            IList<string> list = this.GetProjectIdsBySender(destID);
            foreach (string projectID in list)
            {
                this.DisruptProject(projectID, FileTransDisrupttedType.DestOffline, null);
            }
        }

        public void OnReliableP2PChannelClosed(string destID)
        {
            IList<string> list = this.GetProjectIdsBySender(destID);
            foreach (string projectID in list)
            {
                this.DisruptProject(projectID, FileTransDisrupttedType.ReliableP2PChannelClosed, null);
            }
        }



        #region 获取传输列表
        public string GetProjectName(string projectID)
        {
            FileTransferer transferer = this.transferers.Get(projectID);
            string name = transferer != null ? transferer.ProjectName : null;
            return name;
        }

        /// <summary>
        /// 根据对象的ID获取它发送或接收的项目ID列表     如果是null则返回所有项目
        /// </summary>
        public List<string> GetProjectIdsBySender(string senderID)
        {
            //全部
            List<string> list;
            if (senderID == null)
            {
                list = this.transferers.GetKeyList();
                list.AddRange(this.pendingProjects.GetKeyList());

                return list;
            }

            //从的等待队列中查找
            list = new List<string>();
            foreach (TransferingProject project in this.transferingProjects.GetAll())
            {
                if (project.SenderID == senderID)
                {
                    list.Add(project.ProjectID);
                }
            }

            foreach (TransferingProject project in this.pendingProjects.GetAll())
            {
                if (project.SenderID == senderID)
                {
                    list.Add(project.ProjectID);
                }
            }
            return list;
        }


        #endregion

        #region 转发委托回调

        private void OnTransCompleted(string projectID)
        {
            TransferingProject project = this.FindProject(projectID);
            this.transferingProjects.Remove(projectID);
            this.transferers.Remove(projectID);
            this.FileTransCompleted(project);
        }

        private void OnTransDisruptted(string projectID, FileTransDisrupttedType disrupttedType, string cause)
        {
            TransferingProject project = this.FindProject(projectID);
            project.SetDisruptedCause(cause);
            FileTransferer transferer = this.transferers.Get(projectID);
            ResumedProjectItem resumedItem = null;
            if (transferer.CanResume())
            {
                FolderTransfer.FolderTransferHandler handler = (FolderTransfer.FolderTransferHandler)transferer;
                resumedItem = new ResumedProjectItem(project.SenderID, project.OriginPath, project.TotalSize, project.OriginLastUpdateTime, transferer.GetTempFilePath(), transferer.GetFilePath(), transferer.GetBytesTransferred(), handler.GetRelativePath(), handler.GetDisruptedTotalSize(), handler.GetDisruptedOffset());
            }
            else
            {
                resumedItem = new ResumedProjectItem(project.SenderID, project.OriginPath, project.TotalSize, project.OriginLastUpdateTime, transferer.GetTempFilePath(), transferer.GetFilePath(), transferer.GetBytesTransferred());
            }
            this.resumedItemStore.AddItem(resumedItem);

            this.transferingProjects.Remove(projectID);
            this.transferers.Remove(projectID);
            this.FileTransDisruptted(project, disrupttedType);
        }

        private void OnTransProgress(string projectID, ulong total, ulong transfered)
        {
            this.FileTransProgress(projectID, total, transfered);
        }
        #endregion

        #region 定时刷新和关闭
        public void ResumeAll()
        {
            foreach (FileTransferer transferer in this.transferers.GetAll())
            {
                transferer.MonitorTimeouts();
            }
            this.resumedItemStore.ClearExpired();
        }

        public void Dispose()
        {
            this.resumedItemStore.Dispose();
        }
        #endregion
    }
}
