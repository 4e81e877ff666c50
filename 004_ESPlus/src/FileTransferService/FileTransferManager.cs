using ESBasic.ObjectManagement.Managers;
using System;
using System.Collections.Generic;
using System.IO;

using ESBasic;
using ESBasic.Loggers;

using SelneVex;
using ESPlus;
using ESPlus.FileTransceiver;

using Transport2;
using Messaging.Sending;
using Dispatch2;
using FileTransfer;
using FileTransfer.Client;
using FileHandling;
using FileSending;
using FileSendingPlans;
using FileTransferNotification;
using FixedSize;


namespace FileTransferService
{
    /// <summary>
    /// 文件传输器
    /// </summary>
    internal class FileTransferManager : ServerObjectPool, IFileTransferingEvents
    {
        /// <summary>
        /// 传输开始事件。
        /// </summary>
        public event CbGeneric<ITransferingProject> FileTransStarted = delegate { };
        /// <summary>
        /// 续传开始时的事件。
        /// </summary>
        public event CbGeneric<ITransferingProject> FileResumedTransStarted = delegate { };
        /// <summary>
        /// 文件传输的进度。
        /// </summary>
        public event CbFileSendedProgress FileTransProgress = delegate { };
        /// <summary>
        /// 文件传输成功完成。
        /// </summary>
        public event CbGeneric<ITransferingProject> FileTransCompleted = delegate { };
        /// <summary>
        /// 文件传输中断。string为离散原因。
        /// </summary>
        public event CbGeneric<ITransferingProject, FileTransDisrupttedType, string> FileTransDisruptted = delegate { };

        //存储文件的文件夹
        private string storeFolder;
        //传输处理器
        private TransferHandlerBase transferHandler;
        //所有的Project
        private SafeDictionary<string, TransferingProject> transProjects = new SafeDictionary<string, TransferingProject>();
        //传输中的项目
        private SafeDictionary<string, TransceiverBase> fileTransfers = new SafeDictionary<string, TransceiverBase>();
        //断线后还要继续传输的项目
        private SafeDictionary<string, TransferingProject> disruptedTransProjects = new SafeDictionary<string, TransferingProject>();

        /// <summary>
        /// 初始化。
        /// </summary>
        /// <param name="theStoreFolder">存储文件的文件夹。</param>
        /// <param name="theMaxPackageSize"></param>
        public void Initialize(string theStoreFolder, int theMaxPackageSize)
        {
            this.storeFolder = theStoreFolder;

            if (!this.HasNoTransport())
            {
                this.transferHandler = new FileUploadHandler(this.storeFolder, theMaxPackageSize, this.transport, this.clientContext);
            }
            else
            {
                this.transferHandler = new PackageSending.FileSender(this.storeFolder, theMaxPackageSize, this.connection, this.clientContext, this.connection.GetDataChannel().GetConnectionInfo());
            }
        }

        //日志记录器
        IAgileLogger logger = null;
        public IAgileLogger Logger
        {
            set 
            {
                if (value == null)
                {
                    this.logger = new EmptyAgileLogger();
                }
                else
                {
                    this.logger = value;
                }
            }
        }

        //连接
        MessageChannel connection;
        public MessageChannel Connection
        {
            set 
            {
                this.connection = value;
            }
        }

        //消息发送器
        IMessageSender transport;
        public IMessageSender Transport
        {
            set
            {
                this.transport = value;
            }
        }

        //客户端上下文
        ContractFactory clientContext;
        public ContractFactory ClientContext
        {
            set 
            {
                this.clientContext = value;
            }
        }

        //发送参数提供者
        IFileSendingPlanner sendingParasProvider = new FixedSendingParasProvider(2048);
        public IFileSendingPlanner SendingParasProvider
        {
            set
            {
                this.sendingParasProvider = value ?? new FixedSendingParasProvider(2048);
            }
        }

        int sendingSpan;
        public int SendingSpan
        {
            get
            {
                return this.sendingSpan;
            }
            set
            {
                this.sendingSpan = value;
            }
        }

        //是否没有消息发送器
        public bool HasNoTransport()
        {
            return this.transport == null;
        }

        bool isPaused;
        public bool IsPaused
        {
            get
            {
                return this.isPaused;
            }
            set
            {
                this.isPaused = value;
            }
        }

        bool autoReUploadFile = false;
        public bool AutoReUploadFile
        {
            get
            {
                return this.autoReUploadFile;
            }
            set
            {
                this.autoReUploadFile = value;
            }
        }

        /// <summary>
        /// 取出断线后暂停的项目。
        /// </summary>
        /// <returns></returns>
        public List<TransferingProject> TakePausedProjects()
        {
            List<TransferingProject> list = this.disruptedTransProjects.GetAll();
            this.disruptedTransProjects.Clear();
            return list;
        }

        /// <summary>
        /// 添加一个发送用的Project。
        /// </summary>
        /// <param name="storeFileName"></param>
        /// <param name="originFilePath"></param>
        /// <param name="originIsFolder"></param>
        /// <param name="originLength"></param>
        /// <param name="originLastWritenDate"></param>
        /// <param name="fromLoginID"></param>
        /// <param name="sendParas"></param>
        /// <param name="destClientType"></param>
        public void AddSendingProject(string storeFileName, string originFilePath, bool originIsFolder, ulong originLength, DateTime originLastWritenDate, string fromLoginID, SendingFileParas sendParas, string destClientType)
        {
            TransferingProject project = new TransferingProject(fromLoginID, originIsFolder, originFilePath, originLastWritenDate, storeFileName, this.storeFolder, originLength, true, destClientType);
            project.SetSendingFileParas(sendParas);        
            this.transProjects.Add(project.ProjectID, project);
        }

        /// <summary>
        /// 添加一个Stream形式的发送用的Project。
        /// </summary>
        /// <param name="storeFileName"></param>
        /// <param name="outStream"></param>
        /// <param name="originFileName"></param>
        /// <param name="originLength"></param>
        /// <param name="fromLoginID"></param>
        /// <param name="sendParas"></param>
        /// <param name="destClientType"></param>
        public void AddSendingProject(string storeFileName, Stream outStream, string originFileName, ulong originLength, string fromLoginID, SendingFileParas sendParas, string destClientType)
        {
            TransferingProject project = new TransferingProject(fromLoginID, outStream, originFileName, storeFileName, this.storeFolder, originLength, true, destClientType);
            project.SetSendingFileParas(sendParas);
            this.transProjects.Add(project.ProjectID, project);
        }

        /// <summary>
        /// 开始发送Project（resumedLength大于0时为续传）。
        /// </summary>
        /// <param name="projectID"></param>
        /// <param name="destClientType"></param>
        /// <param name="resumedLength"></param>
        /// <param name="originFileMD5"></param>
        /// <param name="originFileLength"></param>
        public void StartTransfer(string projectID, ClientType destClientType, ulong resumedLength, string originFileMD5, ulong originFileLength)
        {
            TransferingProject project = this.GetProject(projectID);

            /*
             * 如果项目已经被取消。
             * 
             * */
            bool projectHasBeenCancelled = project == null;
            if (projectHasBeenCancelled)
            {
                return;
            }

            project.DestClientType = destClientType;

            SendingFileParas sendParas = this.sendingParasProvider.PlanFileSending(project.AccepterID, destClientType);

            /*
             * 确定要发送的包的大小。
             */
            int FileRelayPackageSize_ = sendParas.FilePackageSize;
            int sendingSpanInMSecs = sendParas.SendingSpanInMSecs;

            if (project.GetSendingFileParas() != null)
            {
                FileRelayPackageSize_ = project.GetSendingFileParas().FilePackageSize;
                sendingSpanInMSecs = project.GetSendingFileParas().SendingSpanInMSecs;
            }

            if (FileRelayPackageSize_ > GlobalUtil.MaxLengthOfMessage - 100)
            {
                FileRelayPackageSize_ = GlobalUtil.MaxLengthOfMessage - 100;
            }

            string destMSideLoginID = MSideHelper.ConstructLoginID(project.AccepterID, destClientType);

            /* 创建传输对象。
             * 
             */
            TransceiverBase fileSeparator = null;
            if (project.IsFolder) //文件夹。
            {
                fileSeparator = new FolderFileTransfer(this.logger, this.transferHandler, project.OriginPath, destMSideLoginID, originFileMD5, resumedLength, originFileLength);
            }
            else
            {
                //如果是传输的流。
                if (project.OriginStream != null)
                {
                    fileSeparator = new FileTransfer2.FileSender(this.logger, this.transferHandler, project.OriginPath, project.OriginStream, project.TotalSize, destMSideLoginID);
                }
                else
                {
                    fileSeparator = new FileSendTask(this.logger, this.transferHandler, project.OriginPath, destMSideLoginID, resumedLength);
                }
            }

            fileSeparator.SetBlockSize(FileRelayPackageSize_);
            fileSeparator.SetRetryInterval(sendingSpanInMSecs);
            fileSeparator.SetReadBufferSize(this.sendingSpan);
            fileSeparator.AssignProjectId(project.ProjectID);

            /* 添加相关的事件处理器。
             * 
             */
            fileSeparator.FileTransProgress += new CbFileSendedProgress(this.OnFileTransProgress);
            fileSeparator.FileTransCompleted += new CbFileTransCompleted(this.OnFileTransCompleted);
            fileSeparator.FileTransDisruptted += new CbFileTransDisruptted(this.OnFileTransDisruptted);

            /* 添加到发送任务列表。
             * 
             */
            this.fileTransfers.Add(fileSeparator.ProjectID, fileSeparator);

            if (resumedLength == 0)
            {
                this.FileTransStarted(project);
            }
            else //续传。
            {
                this.FileResumedTransStarted(project);
            }

            fileSeparator.StartSend(this.isPaused);
        }

        //当传输进度。
        void OnFileTransProgress(string projectID, ulong totalLength, ulong finishedLength)
        {
            FileTransProgress(projectID, totalLength, finishedLength);
        }

        //当传输完成。
        void OnFileTransCompleted(string projectID)
        {
            //获取Project。
            TransferingProject project = this.GetProject(projectID);
            if (project == null)
            {
                return;
            }

            //从 “传输中列表中删除” 此项目的ID。
            this.fileTransfers.Remove(projectID);
            this.transProjects.Remove(projectID);
            this.FileTransCompleted((ITransferingProject)project);
        }

        //当传输中断。
        void OnFileTransDisruptted(string projectID, FileTransDisrupttedType disrupttedType, string dispMsg)
        {
            //获取Project。
            TransferingProject project = this.GetProject(projectID);
            if (project == null)
            {
                return;
            }

            project.SetDisruptMessage(dispMsg);//添加中断备注。

            //从 “传输中列表中删除” 此项目的ID。
            this.fileTransfers.Remove(projectID);
            this.transProjects.Remove(projectID);

            //只有自己离线，才考虑续传的情形。
            if (this.autoReUploadFile && disrupttedType == FileTransDisrupttedType.SelfOffline && NetServer.IsServerUser(project.AccepterID))
            {
                this.disruptedTransProjects.Add(projectID, project); //添加到 “断线后还要帮我继续传输的项目” 中。
                this.FileTransDisruptted(project, FileTransDisrupttedType.UploadPausedByOffline, dispMsg);
                return;
            }

            this.FileTransDisruptted(project, disrupttedType, dispMsg);
        }


        /// <summary>
        /// 中断传输。
        /// </summary>
        /// <param name="projectID"></param>
        /// <param name="disrupttedType"></param>
        /// <param name="dispMsg"></param>
        public void DisruptTransfer(string projectID, FileTransDisrupttedType disrupttedType, string dispMsg)
        {
            TransceiverBase fileSepr = this.fileTransfers.Get(projectID);
            if (fileSepr != null)
            {
                fileSepr.Disrupt(disrupttedType, dispMsg);
                return;
            }

            //获取Project。
            TransferingProject project1 = this.transProjects.Get(projectID);
            if (project1 != null)
            {
                this.transProjects.Remove(projectID);
                project1.SetDisruptMessage(dispMsg);
                this.FileTransDisruptted(project1, disrupttedType, dispMsg);
            }

            //断线后暂停的Project。
            TransferingProject pausedProject = this.disruptedTransProjects.Get(projectID);
            if (pausedProject == null)
            {
                return;
            }

            this.disruptedTransProjects.Remove(projectID);
            pausedProject.SetDisruptMessage(dispMsg);
            this.FileTransDisruptted(pausedProject, disrupttedType, dispMsg);
        }

        /// <summary>
        /// 取消该客户端未传完的文件（因为接收方离线，所以不再传了）。
        /// </summary>
        public void DisruptClientTransfers(string destLoginID, ClientType destClientType)
        {
            IList<string> projectIDs = this.GetProjectIdsForClient(destLoginID, destClientType);
            foreach (string projectID in projectIDs)
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.DestOffline, null);
            }
        }

        /// <summary>
        /// 取消该接收者未传完的文件。
        /// </summary>
        public void DisruptAccepterTransfers(string destLoginID)
        {
            IList<string> projectIDs = this.GetProjectIdsForAccepter(destLoginID);
            foreach (string projectID in projectIDs)
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.ReliableP2PChannelClosed, null);
            }
        }

        /// <summary>
        /// 全部中断。
        /// </summary>
        public void DisruptAllTransfers()
        {
            List<string> keys = this.transProjects.GetKeyList();
            foreach (string projectID in keys)
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.SelfOffline, null);
            }
        }

        /// <summary>
        /// 根据ID查找Project。
        /// </summary>
        /// <param name="transProjectID"></param>
        /// <returns></returns>
        public TransferingProject GetProject(string transProjectID)
        {
            return this.transProjects.Get(transProjectID);
        }

        /// <summary>
        /// 获取某个正在传输的工程的进度信息。
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public FileTransferingProgress GetTransferProgress(string projectID)
        {
            TransceiverBase sender = this.fileTransfers.Get(projectID);
            while (sender == null)
            {
                return null;
            }

            return sender.CreateProgress();
        }

        /// <summary>
        /// 获取某个正在传输的工程的进度信息。不存在时均为0。
        /// </summary>
        /// <param name="projectID"></param>
        public void GetProgressValues(string projectID, out int curNum, out int maxNum)
        {
            TransceiverBase sender = this.fileTransfers.Get(projectID);
            if (sender == null)
            {
                curNum = 0;
                maxNum = 0;
            }
            else
            {                
                curNum = sender.GetRetryInterval();
                maxNum = sender.GetBlockSize();
            }
        }

        /// <summary>
        /// 获取某个客户端的传输项目ID。
        /// </summary>
        /// <param name="loginID"></param>
        /// <param name="destClientType"></param>
        /// <returns></returns>
        public List<string> GetProjectIdsForClient(string loginID, ClientType destClientType)
        {
            if (loginID == null)
            {
                return this.fileTransfers.GetKeyList();
            }

            List<string> ret = new List<string>();
            foreach (TransferingProject project in this.transProjects.GetAll())
            {
                if (project.AccepterID == loginID && project.DestClientType == destClientType)
                {
                    ret.Add(project.ProjectID);
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取某个接收者的传输项目ID。
        /// </summary>
        /// <param name="loginID"></param>
        /// <returns></returns>
        public List<string> GetProjectIdsForAccepter(string loginID)
        {
            if (loginID == null)
            {
                return this.fileTransfers.GetKeyList();
            }

            List<string> ret = new List<string>();
            foreach (TransferingProject project in this.transProjects.GetAll())
            {
                if (project.AccepterID == loginID)
                {
                    ret.Add(project.ProjectID);
                }
            }

            return ret;
        }

        

        /// <summary>
        /// 强制关闭文件夹传输。
        /// </summary>
        /// <param name="MSideLoginID"></param>
        public void ReleaseSession(string MSideLoginID)
        {
            FolderFileTransfer streamProducer = this.fileTransfers.Get(MSideLoginID) as FolderFileTransfer;

            if (streamProducer == null) return;

            streamProducer.ForceClose();
        }

        /// <summary>
        /// 启动所有传输中的项目。
        /// </summary>
        public void RefreshAllSessions()
        {
            foreach (TransceiverBase fileTransfer in this.fileTransfers.GetAll())
            {
                fileTransfer.CheckNetworkSpeed();
            }
        }

    }
}
