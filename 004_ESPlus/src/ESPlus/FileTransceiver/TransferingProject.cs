using System;
using System.IO;
using ESBasic.Helpers;

namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// One file transfer, from SenderID to AccepterID. The chat renderer builds one for an incoming
    /// request so its filter can judge it, and reads OriginPath to resend a file offline.
    /// </summary>
    public class TransferingProject : ITransferingProject
    {
        private SendingFileParas sendingFileParas;
        private string disruptMessage;

        public TransferingProject()
        {
        }

        /// <summary>
        /// A file or folder at originPath, as announced by its sender (a receiver builds it from the
        /// BeginSendFile contract). The project is named after the last part of originPath.
        /// </summary>
        public TransferingProject(string projectID, bool isFolder, string originPath, DateTime originLastUpdateTime, string accepterID, string senderID, ulong totalSize, bool isSender, string comment)
        {
            this.ProjectID = projectID;
            this.IsFolder = isFolder;
            this.OriginPath = originPath;
            this.OriginLastUpdateTime = originLastUpdateTime;
            this.AccepterID = accepterID;
            this.SenderID = senderID;
            this.TotalSize = totalSize;
            this.IsSender = isSender;
            this.Comment = comment;
            this.ProjectName = FileHelper.GetFileNameNoPath(originPath);
        }

        /// <summary>
        /// The data is read from originStream; originPath names it.
        /// </summary>
        public TransferingProject(string projectID, Stream originStream, string originPath, string accepterID, string senderID, ulong totalSize, bool isSender, string comment)
        {
            this.ProjectID = projectID;
            this.OriginStream = originStream;
            this.OriginPath = originPath;
            this.AccepterID = accepterID;
            this.SenderID = senderID;
            this.TotalSize = totalSize;
            this.IsSender = isSender;
            this.Comment = comment;
            this.ProjectName = FileHelper.GetFileNameNoPath(originPath);
        }

        public string ProjectID { get; set; }
        public string ProjectName { get; set; }
        public ulong TotalSize { get; set; }
        public string SenderID { get; set; }
        public string AccepterID { get; set; }
        public bool IsSender { get; set; }
        public string Comment { get; set; }
        public bool IsFolder { get; set; }

        /// <summary>
        /// The device type of the accepter, known once the transfer starts.
        /// </summary>
        public SelneVex.ClientType DestClientType { get; set; }

        /// <summary>
        /// True once the accepter agreed and data flows.
        /// </summary>
        public bool IsTransfering { get; set; }

        /// <summary>
        /// Where a received file is saved.
        /// </summary>
        public string LocalSavePath { get; set; }

        /// <summary>
        /// A received file goes into this stream instead of LocalSavePath when it is set.
        /// </summary>
        public Stream LocalSaveStream { get; set; }

        /// <summary>
        /// The sent file's path on the sender's side.
        /// </summary>
        public string OriginPath { get; set; }

        /// <summary>
        /// Set when the sent data comes from a stream rather than from the file at OriginPath.
        /// </summary>
        public Stream OriginStream { get; set; }

        /// <summary>
        /// The last write time of the sent file, kept so a resumed receive can tell it is the same
        /// file.
        /// </summary>
        public DateTime OriginLastUpdateTime { get; set; }

        public string Sender
        {
            get { return this.SenderID; }
        }

        public string Receiver
        {
            get { return this.AccepterID; }
        }

        /// <summary>
        /// The other party of the transfer: the accepter when this side sends, the sender when it
        /// receives.
        /// </summary>
        public string DestUserID
        {
            get { return this.IsSender ? this.AccepterID : this.SenderID; }
        }

        /// <summary>
        /// The project's own package size and sending span; null leaves them to the provider.
        /// </summary>
        public void SetSendingFileParas(SendingFileParas paras)
        {
            this.sendingFileParas = paras;
        }

        public SendingFileParas GetSendingFileParas()
        {
            return this.sendingFileParas;
        }

        /// <summary>
        /// Keeps why the transfer was disrupted.
        /// </summary>
        public void SetDisruptMessage(string msg)
        {
            this.disruptMessage = msg;
        }
    }
}
