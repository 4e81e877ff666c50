/*
 * Tracks file and folder transfer projects from queueing to completion or disruption, and keeps
 * what is needed to resume disrupted ones. A project goes into the waiting manager through
 * AddProject. StartTransfer moves it into the transferring manager and creates a TransferTask
 * keyed by the same project ID. Incoming packages and progress queries are routed to that task by
 * ID. The task's completion and disruption callbacks remove both entries. A disrupted task is also
 * saved as a ResumedProjectItem, so that a later StartTransfer can pick up from it through
 * GetResumedItem.
 */
using System;
using System.Collections.Generic;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using ESPlus.FileTransceiver;
using FileManagement;
using FileTransfer;
using FileTransfer4;
using FolderTransfer;
using TransferTasks;
using ResourceCipher;

namespace FileTransferManagement
{
    internal class FileTransferManager : TransferManagerBase, IFileTransferingEvents, IDisposable
    {
        #region Inner
        /// <summary>
        /// Root directory handed to new file and folder tasks. It is set once, from a string table
        /// entry, when the type is first used.
        /// </summary>
        public static string DownloadRoot;
        /// <summary>
        /// Live tasks keyed by project ID. Progress, package delivery, project names and disruption
        /// all look up tasks here.
        /// </summary>
        private IObjectManager<string, TransferTask> transferTaskManager = new ObjectManager<string, TransferTask>();
        private IObjectManager<string, TransferingProject> transferingProjectManager = new ObjectManager<string, TransferingProject>();
        /// <summary>
        /// Projects added but not yet started. StartTransfer and the disrupt methods take them out
        /// of here.
        /// </summary>
        private IObjectManager<string, TransferingProject> waitingProjectManager = new ObjectManager<string, TransferingProject>();
        private ResumedItemStore resumedItemStore = new ResumedItemStore();
        private IAgileLogger logger;
        /// <summary>
        /// Plain delegate field rather than an event, so it starts as null and callers must check
        /// it before invoking.
        /// </summary>
        private CbGeneric<string> projectIdHandler;

        static FileTransferManager()
        {
            DownloadRoot = StringTable.nyHasm2uXY(4894);
        }

        public void SetLogger(IAgileLogger logger)
        {
            // A null logger becomes an empty logger, so the tasks created later always get a
            // non-null one.
            this.logger = logger == null ? new EmptyAgileLogger() : logger;
        }

        /// <summary>
        /// Pass-through to the resumed item store, which decides how long a saved item stays valid
        /// before ClearExpired drops it.
        /// </summary>
        public int TTL4ResumedFileItem { get => resumedItemStore.TTL4ResumedFileItem; set => resumedItemStore.TTL4ResumedFileItem = value; }
        #endregion

        #region IFileTransferingEvents 成员

        /// <summary>
        /// Each event starts with an empty delegate, so the manager can raise it without a null
        /// check even when nobody has subscribed.
        /// </summary>
        public event CbGeneric<ITransferingProject> FileResumedTransStarted = delegate { };

        public event CbGeneric<ITransferingProject> FileTransStarted = delegate { };

        public event CbGeneric<ITransferingProject> FileTransCompleted = delegate { };

        public event CbGeneric<ITransferingProject, FileTransDisrupttedType, string> FileTransDisruptted = delegate { };

        public event CbFileSendedProgress FileTransProgress = delegate { };

        #endregion

        public void AddProjectIdHandler(CbGeneric<string> value)
        {
            // Lock-free add: read the current delegate, combine, and swap it in only if the field
            // still holds what was read; otherwise retry with the newer value, so concurrent adds
            // are not lost.
            CbGeneric<string> cbEventHandler = projectIdHandler;
            CbGeneric<string> cbEventHandler2;
            do
            {
                cbEventHandler2 = cbEventHandler;
                CbGeneric<string> value2 = (CbGeneric<string>)Delegate.Combine(cbEventHandler2, value);
                cbEventHandler = System.Threading.Interlocked.CompareExchange<CbGeneric<string>>(ref projectIdHandler, value2, cbEventHandler2);
            }
            while ((object)cbEventHandler != (object)cbEventHandler2);
        }

        public void RemoveProjectIdHandler(CbGeneric<string> value)
        {
            // Same compare-exchange retry loop as AddProjectIdHandler, but removes the handler
            // with Delegate.Remove.
            CbGeneric<string> cbEventHandler = projectIdHandler;
            CbGeneric<string> cbEventHandler2;
            do
            {
                cbEventHandler2 = cbEventHandler;
                CbGeneric<string> value2 = (CbGeneric<string>)Delegate.Remove(cbEventHandler2, value);
                cbEventHandler = System.Threading.Interlocked.CompareExchange<CbGeneric<string>>(ref projectIdHandler, value2, cbEventHandler2);
            }
            while ((object)cbEventHandler != (object)cbEventHandler2);
        }

        #region IFileTransfering 成员

        public void AddProject(TransferingProject project)
        {
            this.waitingProjectManager.Add(project.ProjectID, project);
        }

        public void DisruptProject(string projectID, FileTransDisrupttedType FileTransDisrupttD)
        {
            // The loop body runs at most once, since both paths end in break. A project that is
            // not waiting causes no event.
            while (true)
            {
                TransferingProject transferingProject = this.waitingProjectManager.Get(projectID);
                if (transferingProject == null)
                    break;

                this.waitingProjectManager.Remove(projectID);

                // No description is passed here, unlike DisruptTransfer, which also stores the
                // message on the project.
                this.FileTransDisruptted(transferingProject, FileTransDisrupttD, null);
                break;
            }
        }

        public TransferingProject GetProject(string projectID)
        {
            return this.waitingProjectManager.Get(projectID);
        }

        public ResumedProjectItem GetResumedItem(TransferingProject transferingProject)
        {
            return this.resumedItemStore.GetResumedItem(transferingProject);
        }

        public void StartTransfer(TransferingProject Transfering, ResumedProjectItem resumed, bool inResumedState)
        {
            // The project leaves the waiting list even if it is already transferring. In that case
            // the method returns without creating a task or raising any event.
            this.waitingProjectManager.Remove(Transfering.ProjectID);
            if (this.transferingProjectManager.Contains(Transfering.ProjectID))
            {
                return;
            }
            this.transferingProjectManager.Add(Transfering.ProjectID, Transfering);

            // The resumed path needs both the flag and a stored item. With inResumedState true but
            // no item, a fresh task is built and FileTransStarted is raised.
            bool isResumedTask = inResumedState && resumed != null;

            TransferTask transferer;
            // Folders and plain files get resumable tasks. A non-folder project with a
            // LocalSaveStream gets a FileSender, which is not resumable.
            if (Transfering.IsFolder)
            {
                FolderTransferHandler folderTask;
                if (!isResumedTask)
                {
                    folderTask = new FolderTransferHandler(logger, Transfering.ProjectID, Transfering.LocalSavePath, Transfering.TotalSize, DownloadRoot);
                }
                else
                {
                    folderTask = new FolderTransferHandler(logger, Transfering.ProjectID, DownloadRoot, resumed);
                }
                // Only folder tasks report project IDs through this callback, which forwards to
                // handlers added with AddProjectIdHandler.
                folderTask.AddCompletedCallback(new CbGeneric<string>(OnProjectIdNotified));
                transferer = folderTask;
            }
            else if (Transfering.LocalSaveStream != null)
            {
                transferer = new FileSender(logger, Transfering.ProjectID, Transfering.LocalSaveStream, Transfering.TotalSize);
            }
            else
            {
                FileSendTask resumableTask;
                if (!isResumedTask)
                {
                    resumableTask = new FileSendTask(logger, Transfering.ProjectID, Transfering.LocalSavePath, Transfering.TotalSize, DownloadRoot);
                }
                else
                {
                    resumableTask = new FileSendTask(logger, Transfering.ProjectID, resumed);
                }
                transferer = resumableTask;
            }

            // Subscribing before registering the task means its completion, disruption and
            // progress reach this manager's handlers, which clean up by project ID.
            transferer.FileTransCompleted += new CbGeneric<string>(OnTransferCompleted);
            transferer.FileTransDisruptted += new CbFileTransDisruptted(OnTransferDisruptted);
            transferer.FileTransProgress += new CbFileSendedProgress(OnTransferProgress);
            transferTaskManager.Add(Transfering.ProjectID, transferer);

            // The boolean is true when starting fresh and false when the stored item is being
            // consumed by a resumed task.
            resumedItemStore.RemoveItem(resumed, !isResumedTask);

            // Exactly one start event is raised: FileResumedTransStarted for a resumed task,
            // otherwise FileTransStarted.
            if (isResumedTask)
            {
                FileResumedTransStarted(Transfering);
                return;
            }

            FileTransStarted(Transfering);
        }

        private void OnProjectIdNotified(string ProjectID)
        {
            if (projectIdHandler != null)
            {
                projectIdHandler(ProjectID);
            }
        }

        public TransferingProject FindProject(string projectID)
        {
            TransferingProject transferingProject = this.transferingProjectManager.Get(projectID);
            // Transferring projects take precedence; the waiting list is checked only when the ID
            // is not transferring.
            return transferingProject != null ? transferingProject : this.waitingProjectManager.Get(projectID);
        }

        public FileTransferingProgress GetTransferProgress(string projectID)
        {
            TransferTask transferTask = this.transferTaskManager.Get(projectID);
            // Returns null for unknown IDs, including waiting projects, which have no task yet.
            return transferTask == null ? null : transferTask.GetProgress();
        }

        public void DeliverFilePackage(string projectID, FilePackage p)
        {
            // The task is found by the package's own ProjectID. Packages for an unknown or
            // finished project are dropped.
            TransferTask transferTask = this.transferTaskManager.Get(p.ProjectID);
            if (transferTask == null)
            {
                return;
            }
            transferTask.ReceivePackage(p);
        }

        public void DisruptTransfer(string projectID, FileTransDisrupttedType disruptType, string desc)
        {
            // A waiting project has no task, so it is removed and reported here with the
            // description.
            if (this.waitingProjectManager.Contains(projectID))
            {
                TransferingProject transferingProject = this.waitingProjectManager.Get(projectID);
                transferingProject.SetDisruptMessage(desc);
                this.waitingProjectManager.Remove(projectID);
                this.FileTransDisruptted(transferingProject, disruptType, desc);
                return;
            }

            TransferTask transferTask = this.transferTaskManager.Get(projectID);
            if (transferTask != null)
            {
                // A running task is asked to abort itself. The manager raises no event here, and
                // any cleanup comes through the task's subscribed disruption handler.
                transferTask.AbortTransfer(disruptType, false, desc);
                return;
            }

            // Covers a project registered as transferring but with no task; it is removed without
            // any event.
            if (transferingProjectManager.Contains(projectID))
            {
                transferingProjectManager.Remove(projectID);
            }
        }

        public void DisruptAllTransfers()
        {
            // With a null client, the IDs are every task key plus every waiting key.
            foreach (string projectID in this.GetSenderProjectIds(null))
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.SelfOffline, null);
            }
        }

        public void DisruptClientTransfers(string clientName, SelneVex.ClientType destType)
        {
            foreach (string projectID in this.GetProjectIds(clientName, destType))
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.DestOffline, null);
            }
        }

        public List<string> GetProjectIds(string clientName, SelneVex.ClientType destType)
        {
            List<string> list;

            // A null client name ignores destType and returns all task and waiting IDs. Otherwise
            // both the sender and the destination client type must match.
            if (clientName == null)
            {
                list = this.transferTaskManager.GetKeyList();
                list.AddRange(waitingProjectManager.GetKeyList());
            }
            else
            {
                list = new List<string>();
                foreach (TransferingProject transferingProject in this.transferingProjectManager.GetAll())
                {
                    if (transferingProject.SenderID == clientName && transferingProject.DestClientType == destType)
                    {
                        list.Add(transferingProject.ProjectID);
                    }
                }
                foreach (TransferingProject transferingProject in this.waitingProjectManager.GetAll())
                {
                    if (transferingProject.SenderID == clientName && transferingProject.DestClientType == destType)
                    {
                        list.Add(transferingProject.ProjectID);
                    }
                }
            }

            return list;
        }

        public void DisruptSenderTransfers(string clientName)
        {
            foreach (string projectID in this.GetSenderProjectIds(clientName))
            {
                this.DisruptTransfer(projectID, FileTransDisrupttedType.ReliableP2PChannelClosed, null);
            }
        }

        /// <summary>
        /// Example: waiting holds P1 from c1, and transferring holds P2 from c1 and P3 from c2.
        /// GetSenderProjectIds("c1") returns [P2, P1], with transferring IDs first.
        /// </summary>
        public List<string> GetSenderProjectIds(string clientName)
        {
            List<string> list;

            if (clientName == null)
            {
                list = this.transferTaskManager.GetKeyList();
                list.AddRange(waitingProjectManager.GetKeyList());
            }
            else
            {
                list = new List<string>();
                foreach (TransferingProject transferingProject in this.transferingProjectManager.GetAll())
                {
                    if (transferingProject.SenderID == clientName)
                    {
                        list.Add(transferingProject.ProjectID);
                    }
                }
                foreach (TransferingProject transferingProject in this.waitingProjectManager.GetAll())
                {
                    if (transferingProject.SenderID == clientName)
                    {
                        list.Add(transferingProject.ProjectID);
                    }
                }
            }

            return list;
        }

        public string GetProjectName(string projectID)
        {
            TransferTask transferTask = transferTaskManager.Get(projectID);
            return transferTask == null ? null : transferTask.ProjectName;
        }
        #endregion

        private void OnTransferCompleted(string projectID)
        {
            // The project is looked up before the removals; afterwards FindProject could no longer
            // find it for the event.
            TransferingProject transferingProject = FindProject(projectID);
            transferingProjectManager.Remove(projectID);
            transferTaskManager.Remove(projectID);
            FileTransCompleted(transferingProject);
        }

        private void OnTransferDisruptted(string projectID, FileTransDisrupttedType disruptType, string desc)
        {
            TransferingProject transferingProject = FindProject(projectID);
            // The message is stored on the project before the event is raised, so subscribers can
            // read it.
            transferingProject.SetDisruptMessage(desc);

            TransferTask transferTask = this.transferTaskManager.Get(projectID);
            ResumedProjectItem item;
            // The cast below depends on this check being true only for FolderTransferHandler.
            if (transferTask.CanResume())
            {
                FolderTransferHandler folderTask = (FolderTransferHandler)transferTask;
                // Folder items also record the relative path, size and offset at the point of
                // disruption, as well as the temp path, target path and bytes transferred that
                // every item carries.
                item = new ResumedProjectItem(transferingProject.SenderID, transferingProject.OriginPath, transferingProject.TotalSize, transferingProject.OriginLastUpdateTime, transferTask.GetTempFilePath(), transferTask.GetFilePath(), transferTask.GetBytesTransferred(), folderTask.GetRelativePath(), folderTask.GetDisruptedTotalSize(), folderTask.GetDisruptedOffset());
            }
            else
            {
                item = new ResumedProjectItem(transferingProject.SenderID, transferingProject.OriginPath, transferingProject.TotalSize, transferingProject.OriginLastUpdateTime, transferTask.GetTempFilePath(), transferTask.GetFilePath(), transferTask.GetBytesTransferred());
            }
            // The item is saved before the task is dropped. Its position comes from the live task,
            // so the order matters.
            resumedItemStore.AddItem(item);
            transferingProjectManager.Remove(projectID);
            transferTaskManager.Remove(projectID);

            FileTransDisruptted(transferingProject, disruptType, desc);
        }

        private void OnTransferProgress(string FileTransID, ulong bytesTransmitted, ulong totalBytes)
        {
            FileTransProgress(FileTransID, bytesTransmitted, totalBytes);
        }

        /// <summary>
        /// Each live task checks its timeouts, then resumed items past their TTL are cleared from
        /// the store.
        /// </summary>
        public void ResumeAllTransfers()
        {
            foreach (TransferTask transferTask in this.transferTaskManager.GetAll())
            {
                transferTask.MonitorTimeouts();
            }
            this.resumedItemStore.ClearExpired();
        }

        #region IDisposable 成员

        public void Dispose()
        {
            // Only the resumed item store is disposed. Live tasks and the manager collections are
            // left as they are.
            resumedItemStore.Dispose();
        }
        #endregion
    }
}
