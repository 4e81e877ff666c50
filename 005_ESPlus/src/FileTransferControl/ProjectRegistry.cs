/*
 * Declares a registry of file transfer projects that also raises the transfer events. It is set up
 * with a user ID and a timeout in seconds. It starts sending a file, folder or stream under a
 * project ID. It also records the progress and disruptions reported for a project. It pauses,
 * accepts or cancels single projects, resumes transfers without taking a project ID, and clears
 * them all. A project can be looked up together with its progress, its file list and its sent and
 * total block counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ESPlus.FileTransceiver;

namespace FileTransferControl
{
    internal interface ProjectRegistry : IFileTransferingEvents
    {
        List<TransferingProject> GetTransferingProjects();

        bool AutoReUploadFile { get; set; }

        int GetPendingCount();
        void SetPendingCount(int pendingCount);

        void Initialize(string userID, int timeoutSec);

        TransferingProject FindProject(string projectID);
        FileTransferingProgress GetTransferProgress(string projectID);
        List<string> ListProjectFiles(string projectID);

        void BeginSendFile(string projectID, string path, bool isFolder, ulong totalSize, DateTime lastModified, string destUserID, SendingFileParas paras, string comment);
        void BeginSendFile(string projectID, Stream stream, string fileName, ulong totalSize, string destUserID, SendingFileParas paras, string comment);

        void ReportProgress(string projectID, ulong totalSize, string currentFile, ulong transferedSize);
        void NotifyDisruption(string projectID, FileTransDisrupttedType disrupttedType, string cause);
        void GetBlockCounts(string projectID, out int sentCount, out int totalCount);

        void ResumeTransfer();
        void PauseTransfer(string projectID);
        void CancelProject(string projectID);
        void AcceptProject(string projectID);
        void ClearTransfers();
    }
}
