using System;
using System.Collections.Generic;
using System.IO;
using ESPlus.FileTransceiver;

namespace FileTransferManagement
{
    /// <summary>
    /// Keeps what a cut-off receive left behind (its temp file and how far it got), so the same
    /// file offered again by the same sender can go on from there. An item is kept
    /// TTL4ResumedFileItem seconds; an expired one is dropped with its temp file.
    /// </summary>
    internal class ResumedItemStore : IDisposable
    {
        private readonly Dictionary<ResumedProjectItem, DateTime> items = new Dictionary<ResumedProjectItem, DateTime>();

        public int TTL4ResumedFileItem { get; set; }

        public void AddItem(ResumedProjectItem item)
        {
            lock (this.items)
            {
                this.items[item] = DateTime.Now;
            }
        }

        /// <summary>
        /// The item of a project with the same sender, origin path, size and origin time, or null.
        /// </summary>
        public ResumedProjectItem GetResumedItem(TransferingProject project)
        {
            this.ClearExpired();
            lock (this.items)
            {
                foreach (ResumedProjectItem item in this.items.Keys)
                {
                    if (item.SenderID == project.SenderID && item.OriginPath == project.OriginPath && item.TotalSize == project.TotalSize && item.OriginLastUpdateTime == project.OriginLastUpdateTime)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the item out once a transfer has started; its temp file goes too unless that
        /// transfer goes on in it.
        /// </summary>
        public void RemoveItem(ResumedProjectItem item, bool deleteTempFile)
        {
            if (item == null)
            {
                return;
            }
            lock (this.items)
            {
                this.items.Remove(item);
            }
            if (deleteTempFile)
            {
                this.DeleteTempFile(item);
            }
        }

        public void ClearExpired()
        {
            List<ResumedProjectItem> expired = new List<ResumedProjectItem>();
            lock (this.items)
            {
                foreach (KeyValuePair<ResumedProjectItem, DateTime> pair in this.items)
                {
                    if ((DateTime.Now - pair.Value).TotalSeconds > this.TTL4ResumedFileItem)
                    {
                        expired.Add(pair.Key);
                    }
                }
                foreach (ResumedProjectItem item in expired)
                {
                    this.items.Remove(item);
                }
            }
            foreach (ResumedProjectItem item in expired)
            {
                this.DeleteTempFile(item);
            }
        }

        private void DeleteTempFile(ResumedProjectItem item)
        {
            if (File.Exists(item.TempFilePath))
            {
                File.Delete(item.TempFilePath);
            }
        }

        public void Dispose()
        {
            lock (this.items)
            {
                this.items.Clear();
            }
        }
    }
}
