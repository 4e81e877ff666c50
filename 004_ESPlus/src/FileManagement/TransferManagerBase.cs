using System;
using System.Collections.Generic;
using ESBasic;
using SelneVex;
using ESPlus.FileTransceiver;

namespace FileManagement
{
    /// <summary>
    /// Also raises the IFileTransferingEvents events, and its owner must dispose it.
    /// </summary>
    internal interface TransferManagerBase : IFileTransferingEvents, IDisposable
    {
        void AddCancelledHandler(CbGeneric<string> handler);
        void RemoveCancelledHandler(CbGeneric<string> handler);
        ResumedProjectItem GetResumedItem(TransferingProject project);
        int TTL4ResumedFileItem { get; set; }
        void StartSending(TransferingProject project);
        void NotifyDisrupted(string projectID, FileTransDisrupttedType disrupttedType);
        TransferingProject FindProject(string projectID);
        /// <summary>
        /// isSender tells which side is resuming, since one project type serves both sending and
        /// receiving.
        /// </summary>
        void ResumeProject(TransferingProject project, ResumedProjectItem resumedItem, bool isSender);
        void SendPackage(string projectID, FilePackage package);
        void ReportDisruption(string projectID, FileTransDisrupttedType disrupttedType, string cause);
        void PauseAll();
        void SetReceiverType(string projectID, ClientType clientType);
        void CancelProject(string projectID);
        string GetProjectPath(string projectID);
        TransferingProject LookupProject(string projectID);
        FileTransferingProgress GetProgress(string projectID);
        List<string> ListProjectIds(string userID);
        void ClearAll();
    }
}
