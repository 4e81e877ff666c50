/*
 * Declares the transfer manager. It raises the transfer events it inherits and holds projects by
 * ID. It can start a project from a resume item and routes incoming file packages to a project by
 * ID. Transfers can be disrupted singly, all at once, per client or per sender. The manager is
 * disposable and has a settable TTL for resume items.
 */
using System;
using System.Collections.Generic;
using ESBasic;
using SelneVex;
using ESPlus.FileTransceiver;

namespace FileManagement
{
    internal interface TransferManagerBase : IFileTransferingEvents, IDisposable
    {
        /// <summary>
        /// Project-ID handlers are registered through an add/remove pair rather than through an
        /// event.
        /// </summary>
        void AddProjectIdHandler(CbGeneric<string> handler);
        void RemoveProjectIdHandler(CbGeneric<string> handler);
        ResumedProjectItem GetResumedItem(TransferingProject project);
        int TTL4ResumedFileItem { get; set; }
        void AddProject(TransferingProject project);
        /// <summary>
        /// DisruptProject takes no cause text, unlike DisruptTransfer below.
        /// </summary>
        void DisruptProject(string projectID, FileTransDisrupttedType disrupttedType);
        TransferingProject FindProject(string projectID);
        /// <summary>
        /// The transfer goes on from the resume item only when inResumedState is set and an item is
        /// given.
        /// </summary>
        void StartTransfer(TransferingProject project, ResumedProjectItem resumedItem, bool inResumedState);
        void DeliverFilePackage(string projectID, FilePackage package);
        void DisruptTransfer(string projectID, FileTransDisrupttedType disrupttedType, string cause);
        void DisruptAllTransfers();
        /// <summary>
        /// Disrupting by client needs the client type as well as the name, whereas
        /// DisruptSenderTransfers takes the name alone.
        /// </summary>
        void DisruptClientTransfers(string clientName, ClientType clientType);
        void DisruptSenderTransfers(string clientName);
        string GetProjectName(string projectID);
        TransferingProject GetProject(string projectID);
        FileTransferingProgress GetTransferProgress(string projectID);
        List<string> GetSenderProjectIds(string clientName);
        void ResumeAllTransfers();
    }
}
