/*
 * Tracks outgoing file, folder and stream transfers and relays their lifecycle to subscribers as
 * events. Callers register a project with AddSendingProject or AddStreamSendingProject.
 * StartTransfer then builds a transceiver for that project, which sends over the package channel
 * chosen in Initialize, and routes the transceiver's progress, completion and disruption callbacks
 * back into this class. Registered projects live in projectDictionary and their running
 * transceivers in transceiverDictionary, both keyed by ProjectID. Completion or disruption removes
 * both entries, though a disrupted project may instead be parked in pendingProjectDictionary. The
 * Set methods must run before Initialize and StartTransfer, because those two methods read the
 * stored collaborators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using ESPlus.FileTransceiver;

namespace FileTransfer3
{
    internal class FileTransceiver2 : Fn18j2rZwF0vjlFR4N7.ProjectRegistry, IFileTransferingEvents
    {
        /// <summary>
        /// Given to every TransferingProject built here and to ReliableSender in Initialize.
        /// </summary>
        string localFileInfoPath;
        Packaging.PackageChannel packageChannel;
        /// <summary>
        /// Holds projects from registration until completion or disruption, whether or not a
        /// transceiver has been started for them.
        /// </summary>
        SafeDictionary<string, TransferingProject> projectDictionary = new SafeDictionary<string, TransferingProject>();
        /// <summary>
        /// Holds only projects that StartTransfer has started; a project can be in
        /// projectDictionary without an entry here.
        /// </summary>
        SafeDictionary<string, Transceiver.TransceiverBase> transceiverDictionary = new SafeDictionary<string, Transceiver.TransceiverBase>();
        /// <summary>
        /// Holds projects parked by OnFileTransDisruptted for automatic re-upload until
        /// TakePendingProjects drains them.
        /// </summary>
        SafeDictionary<string, TransferingProject> pendingProjectDictionary = new SafeDictionary<string, TransferingProject>();
        ESBasic.Loggers.IAgileLogger logger;

        Channels2.MessageSender messageSender;
        wnXPTnQIv3K95KhdLTY.MessageSender accountService;
        ChannelMessages.MessageFactory messageFactory;
        tcQgb1robT7mHrevN29.FileSenderBase fileSourceResolver;
        int maxSpeed;            //传输速度限制
        /// <summary>
        /// Read only at the end of StartTransfer and handed to the new transceiver, so changing it
        /// does not reach transceivers that are already running.
        /// </summary>
        bool paused;
        bool autoReUploadFile;


        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event CbGeneric<ITransferingProject> FileTransStarted = delegate { };
        public event CbGeneric<ITransferingProject> FileTransPaused = delegate { };
        public event CbGeneric<ITransferingProject> FileResumedTransStarted = delegate { };
        public event CbFileSendedProgress FileTransProgress = delegate { };
        public event CbGeneric<ITransferingProject> FileTransCompleted = delegate { };
        public event CbGeneric<ITransferingProject, FileTransDisrupttedType> FileTransDisruptted = delegate { };

        public void Initialize(string localFileInfoPath, int localPort)
        {
            this.localFileInfoPath = localFileInfoPath;
            // Without an account service, the channel is built as a ReliableSender on the message
            // sender; otherwise it is built as a LocalSender on the account service.
            // SetFileStorage, SetAccountService and SetMessageFactory must therefore be called
            // first.
            if (this.IsAccountServiceMissing())
            {
                this.packageChannel = new yB57E0rjcQJpQ6XmwqW.ReliableSender(this.localFileInfoPath, localPort, this.messageSender, this.messageFactory, this.messageSender.T5oQ4DIa0F().EgiQMZc6D4());
                return;
            }

            // This path passes an embedded string where the other branch passes localFileInfoPath.
            this.packageChannel = new fNkHGyr1J51FMgIwmS6.LocalSender(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), localPort, this.accountService, this.messageFactory);
        }

        #region 基础Set方法
        public void SetLogger(ESBasic.Loggers.IAgileLogger logger)
        {
            // A null logger is replaced by an empty logger, so the transceivers built later always
            // receive a non-null logger.
            this.logger = logger ?? new ESBasic.Loggers.EmptyAgileLogger();
        }

        public void SetFileStorage(Channels2.MessageSender sender)
        {
            this.messageSender = sender;
        }

        public void SetAccountService(wnXPTnQIv3K95KhdLTY.MessageSender service)
        {
            this.accountService = service;
        }

        public void SetMessageFactory(ChannelMessages.MessageFactory factory)
        {
            this.messageFactory = factory;
        }

        public void SetFileSourceResolver(tcQgb1robT7mHrevN29.FileSenderBase resolver)
        {
            // A null resolver falls back to DefaultResolver; StartTransfer calls the resolver with
            // no null check, so this setter must run before any transfer starts.
            this.fileSourceResolver = resolver ?? new k7HIgIreT5FowI2KdHZ.DefaultResolver();
        }
        #endregion 基础Set方法

        public int GetMaxSpeed()
        {
            return maxSpeed;
        }

        /// <summary>
        /// 设置每秒发送的字节数
        /// </summary>
        public void SetMaxSpeed(int value)
        {
            // Copied into each transceiver only when StartTransfer creates it.
            maxSpeed = value;
        }

        public bool IsAccountServiceMissing()
        {
            return accountService == null;
        }

        public bool IsPaused()
        {
            return paused;
        }

        public void SetPaused(bool value)
        {
            paused = value;
        }

        /// <summary>
        /// 是否启用自动重传功能
        /// </summary>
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
        /// 返回和清空
        /// </summary>
        /// <returns></returns>
        public List<TransferingProject> TakePendingProjects()
        {
            // Returns the parked projects and empties the pending set, so a second call returns an
            // empty list until new disruptions are parked.
            List<TransferingProject> list = this.pendingProjectDictionary.GetAll();
            this.pendingProjectDictionary.Clear();

            return list;
        }

        public void AddSendingProject(string originPath, string destPath, bool isFolder, ulong startPos, DateTime serverCreateTime, string accepterID, SendingFileParas paras, string remindText)
        {
            // The project's own ProjectID becomes its key; nothing is sent until StartTransfer is
            // called with that ID.
            TransferingProject transferingProject = new TransferingProject(accepterID, isFolder, destPath, serverCreateTime, originPath, this.localFileInfoPath, startPos, true, remindText);
            transferingProject.SetSendingFileParas(paras);
            this.projectDictionary.Add(transferingProject.ProjectID, transferingProject);
        }

        public void AddStreamSendingProject(string fileNameWithoutPath, Stream stream, string destPath, ulong totalSize, string accepterID, SendingFileParas paras, string remindText)
        {
            TransferingProject transferingProject = new TransferingProject(accepterID, stream, destPath, fileNameWithoutPath, this.localFileInfoPath, totalSize, true, remindText);
            transferingProject.SetSendingFileParas(paras);
            this.projectDictionary.Add(transferingProject.ProjectID, transferingProject);
        }

        public void StartTransfer(string projectID, ulong startPos, string orignPath, ulong packageLength)
        {
            // An unknown or already removed ID returns without building a transceiver or raising
            // any event.
            TransferingProject value = this.FindProject(projectID);
            if (value == null)
            {
                return;
            }

            // Package size and sending span default to the resolver's settings for this accepter,
            // and per-project SendingFileParas replace both when present.
            var value2 = this.fileSourceResolver.lEgK1qwsyY(value.AccepterID);
            int packageSize = value2.FilePackageSize;
            int sendingSpan = value2.SendingSpanInMSecs;
            if (value.GetSendingFileParas() != null)
            {
                packageSize = value.GetSendingFileParas().FilePackageSize;
                sendingSpan = value.GetSendingFileParas().SendingSpanInMSecs;
            }

            // Keeps each package 100 below the message limit; with a limit of 4096, a requested
            // 8000 becomes 3996, while 2000 is kept.
            if (packageSize > ESPlus.GlobalUtil.MaxLengthOfMessage - 100)
            {
                packageSize = ESPlus.GlobalUtil.MaxLengthOfMessage - 100;
            }

            Transceiver.TransceiverBase traffic;
            // Folders use ChunkedUploader with the caller's path, position and package length;
            // plain files use FileSendTask from startPos; stream projects use FileSender, which is
            // not given startPos.
            if (value.IsFolder)
            {
                traffic = new m6eDdXr7OjdZR5QRPHg.ChunkedUploader(this.logger, this.packageChannel, value.OriginPath, value.AccepterID, orignPath, startPos, packageLength);
            }
            else if (value.OriginStream == null)
            {
                traffic = new FileSending.FileSendTask(this.logger, this.packageChannel, value.OriginPath, value.AccepterID, startPos);
            }
            else
            {
                traffic = new FileTransfer2.FileSender(this.logger, this.packageChannel, value.OriginPath, value.OriginStream, value.TotalSize, value.AccepterID);
            }
            traffic.pVQd9twNPa(packageSize);
            traffic.BpZd3Z2ZTl(sendingSpan);
            traffic.RSoddlP1G3(this.maxSpeed);
            traffic.qNnd6jD6cW(value.ProjectID);
            // Handlers are attached before the transceiver is stored and before the paused flag is
            // applied.
            traffic.FileTransProgress += new CbFileSendedProgress(this.OnFileTransProgress);
            traffic.FileTransCompleted += new CbFileTransCompleted(this.OnFileTransCompleted);
            traffic.FileTransDisruptted += new CbFileTransDisruptted(this.OnFileTransDisruptted);
            this.transceiverDictionary.Add(traffic.ProjectID, traffic);

            // Chooses the event only by startPos: 0 raises FileTransStarted and 4096 raises
            // FileResumedTransStarted, including for stream projects.
            if (startPos == 0)
            {
                this.FileTransStarted(value);
            }
            else
            {
                this.FileResumedTransStarted(value);
            }

            traffic.UU6dBF6JI6(this.paused);
        }

        #region 发送、接收过程中发生的事件
        private void OnFileTransProgress(string projectID, ulong transferLength, ulong fileLength)
        {
            this.FileTransProgress(projectID, transferLength, fileLength);
        }

        private void OnFileTransCompleted(string projectID)
        {
            // A callback for an ID already removed is ignored, so a repeated completion for the
            // same project raises nothing.
            TransferingProject tp = this.FindProject(projectID);
            if (tp == null)
            {
                return;
            }

            this.transceiverDictionary.Remove(projectID);
            this.projectDictionary.Remove(projectID);
            this.FileTransCompleted(tp);
        }

        private void OnFileTransDisruptted(string projectID, FileTransDisrupttedType disruptType, string mirrorSegment)
        {
            var transferProject = this.FindProject(projectID);
            if (transferProject == null)
            {
                return;
            }

            // The segment is stored on the project before removal, so subscribers of either event
            // can read it.
            transferProject.SetDisruptMessage(mirrorSegment);

            this.transceiverDictionary.Remove(projectID);
            this.projectDictionary.Remove(projectID);

            // Only a SelfOffline disruption to a server user, with auto re-upload on, is parked
            // and reported as paused; every other disruption is reported through
            // FileTransDisruptted.
            if (autoReUploadFile && (disruptType == FileTransDisrupttedType.SelfOffline) && SelneVex.NetServer.IsServerUser(transferProject.AccepterID))
            {
                this.pendingProjectDictionary.Add(projectID, transferProject);
                this.FileTransPaused(transferProject);
                return;
            }

            this.FileTransDisruptted?.Invoke(transferProject, disruptType);
        }
        #endregion

        public void DisruptTransfer(string projectID, FileTransDisrupttedType disruptType, string mirrorSegment)
        {
            // When a transceiver is running, the disruption is handed to it and both entries stay;
            // OnFileTransDisruptted removes them if the transceiver reports the disruption.
            Transceiver.TransceiverBase tempObj = this.transceiverDictionary.Get(projectID);
            if (tempObj != null)
            {
                tempObj.ouwdhXpUOm(disruptType, mirrorSegment);
                return;
            }

            // Here the project was registered but never started, so it is removed and reported
            // directly.
            TransferingProject transferingProject = this.projectDictionary.Get(projectID);
            if (transferingProject == null)
            {
                return;
            }
            this.projectDictionary.Remove(projectID);

            transferingProject.SetDisruptMessage(mirrorSegment);

            this.FileTransDisruptted?.Invoke(transferingProject, disruptType);
        }

        /// <summary>
        /// 接收方下线后，中断相应的所有传输项目
        /// </summary>
        /// <param name="accepterID">用户ID</param>       
        public void HandleAccepterOffline(string accepterID)
        {
            // A non-null accepterID selects projects from projectDictionary, so unstarted projects
            // are disrupted as well.
            IList<string> tpIDlist = this.GetProjectIdsByAccepter(accepterID);
            foreach (string projectID in tpIDlist)
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.DestOffline, null);
            }
        }

        /// <summary>
        /// P2P连接被关闭后，取消相应的所有传输项目
        /// </summary>
        /// <param name="accepterID"></param>
        public void HandleChannelClosed(string accepterID)
        {
            IList<string> tpIDlist = this.GetProjectIdsByAccepter(accepterID);
            foreach (string projectID in tpIDlist)
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.ReliableP2PChannelClosed, null);
            }
        }

        /// <summary>
        /// 取消所有的传输项目
        /// </summary>
        public void DisruptSelfOfflineTransfers()
        {
            // The key list is a snapshot taken up front, because each DisruptTransfer call removes
            // entries from projectDictionary.
            List<string> tindList = this.projectDictionary.GetKeyList();
            foreach (string id in tindList)
            {
                this.DisruptTransfer(id, FileTransDisrupttedType.SelfOffline, null);
            }
        }

        #region 查询传输状态            
        /// <summary>
        /// 根据传输项目的ID提取文件传输项目对象
        /// </summary>
        public TransferingProject FindProject(string tpID)
        {
            return this.projectDictionary.Get(tpID);
        }

        public FileTransferingProgress GetProgress(string tpID)
        {
            // Returns null for an ID with no running transceiver, including a project that is
            // registered but not yet started.
            Transceiver.TransceiverBase obj = this.transceiverDictionary.Get(tpID);
            if (obj != null)
            {
                return obj.OwHd25MjmK();
            }

            return null;
        }

        public void GetTransferCounts(string tpID, out int resumedPackageIndex, out int resumedMirrorIndex)
        {
            // Both indexes stay 0 when no transceiver is running for the ID.
            resumedPackageIndex = 0;
            resumedMirrorIndex = 0;
            Transceiver.TransceiverBase transferProject = this.transceiverDictionary.Get(tpID);
            if (transferProject == null)
            {
                return;
            }
            resumedPackageIndex = transferProject.mOgdPV7kHg();
            resumedMirrorIndex = transferProject.coAdqUQa0Z();
        }

        /// <summary>
        /// 列出当前传输列表中的ProjectID
        /// </summary>
        /// <param name="accepterID">添加则列出和该accepterID相关的；否则列出所有的</param>
        /// <returns></returns>
        public List<string> GetProjectIdsByAccepter(string accepterID)
        {
            // A null accepterID lists only started transfers, whereas a non-null accepterID scans
            // every registered project.
            if (accepterID == null)
            {
                return this.transceiverDictionary.GetKeyList();
            }
            List<string> List = new List<string>();
            List<TransferingProject> allList = this.projectDictionary.GetAll();
            foreach (TransferingProject tp in allList)
            {
                if (tp.AccepterID == accepterID)
                {
                    List.Add(tp.ProjectID);
                }
            }
            return List;
        }

        #endregion 查询传输状态

        public void ResumePausedDownload(string projectID)
        {
            // Only transfers built as ChunkedUploader, which are the folder projects, react; other
            // IDs are ignored.
            m6eDdXr7OjdZR5QRPHg.ChunkedUploader sendProject = this.transceiverDictionary.Get(projectID) as m6eDdXr7OjdZR5QRPHg.ChunkedUploader;
            if (sendProject != null)
            {
                sendProject.y1eOAD3YtW();
            }
        }

        /// <summary>
        /// 周期性的刷新传输状态
        /// </summary>
        public void UpdateAll()
        {
            // Iterates a snapshot list, so transceivers added or removed during the refresh do not
            // disturb the loop.
            List<Transceiver.TransceiverBase> allList = this.transceiverDictionary.GetAll();
            foreach (Transceiver.TransceiverBase tp in allList)
            {
                tp.WCydW0FyM1();
            }
        }
    }
}
