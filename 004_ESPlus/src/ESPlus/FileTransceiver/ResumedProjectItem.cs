using System;

namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// What a disrupted transfer leaves behind so that it can be resumed: the project's origin and
    /// the part already received. A folder transfer adds the file it stopped in.
    /// </summary>
    public class ResumedProjectItem
    {
        public ResumedProjectItem(string senderID, string originPath, ulong totalSize, DateTime originLastUpdateTime, string tempFilePath, string localSavePath, ulong receivedCount)
        {
            this.SenderID = senderID;
            this.OriginPath = originPath;
            this.TotalSize = totalSize;
            this.OriginLastUpdateTime = originLastUpdateTime;
            this.TempFilePath = tempFilePath;
            this.LocalSavePath = localSavePath;
            this.ReceivedCount = receivedCount;
        }

        public ResumedProjectItem(string senderID, string originPath, ulong totalSize, DateTime originLastUpdateTime, string tempFilePath, string localSavePath, ulong receivedCount, string relativePath, ulong disruptedFileSize, ulong disruptedFileOffset)
            : this(senderID, originPath, totalSize, originLastUpdateTime, tempFilePath, localSavePath, receivedCount)
        {
            this.RelativePath = relativePath;
            this.DisruptedFileSize = disruptedFileSize;
            this.DisruptedFileOffset = disruptedFileOffset;
        }

        public string SenderID { get; }
        public string OriginPath { get; }
        public ulong TotalSize { get; }
        public DateTime OriginLastUpdateTime { get; }
        public string TempFilePath { get; }
        public string LocalSavePath { get; }
        public ulong ReceivedCount { get; }
        public string RelativePath { get; }
        public ulong DisruptedFileSize { get; }
        public ulong DisruptedFileOffset { get; }
    }
}
