using System;
using System.Collections.Generic;
using ESPlus.Application;

namespace InformationServices
{
    /// <summary>
    /// Puts blobs back together from their fragments. The fragments of a blob are kept under its
    /// sender and BlobID until all have come, in whatever order they were handled; then the whole
    /// information is handed back once.
    /// </summary>
    internal class InformationService
    {
        private Dictionary<string, Dictionary<int, PendingBlob>> pendingBlobs = new Dictionary<string, Dictionary<int, PendingBlob>>();

        /// <summary>
        /// Adds one fragment, and returns the whole information when this fragment completes its
        /// blob, else null.
        /// </summary>
        public Information AppendFragment(string sourceID, string destID, BlobFragmentContract fragment)
        {
            if (fragment.FragmentIndex == 0 && fragment.IsLast)
            {
                return new Information(sourceID, destID, fragment.InformationType, fragment.Fragment ?? new byte[0]);
            }

            lock (this.pendingBlobs)
            {
                Dictionary<int, PendingBlob> blobsOfSource;
                if (!this.pendingBlobs.TryGetValue(sourceID, out blobsOfSource))
                {
                    blobsOfSource = new Dictionary<int, PendingBlob>();
                    this.pendingBlobs.Add(sourceID, blobsOfSource);
                }
                PendingBlob blob;
                if (!blobsOfSource.TryGetValue(fragment.BlobID, out blob))
                {
                    blob = new PendingBlob();
                    blobsOfSource.Add(fragment.BlobID, blob);
                }

                blob.Fragments[fragment.FragmentIndex] = fragment.Fragment ?? new byte[0];
                if (fragment.IsLast)
                {
                    blob.FragmentCount = fragment.FragmentIndex + 1;
                }
                if (blob.FragmentCount != blob.Fragments.Count)
                {
                    return null;
                }

                blobsOfSource.Remove(fragment.BlobID);
                if (blobsOfSource.Count == 0)
                {
                    this.pendingBlobs.Remove(sourceID);
                }
                return new Information(sourceID, destID, fragment.InformationType, blob.Join());
            }
        }

        /// <summary>
        /// Drops the unfinished blobs of a user who went offline.
        /// </summary>
        public void RemoveUser(string userID)
        {
            lock (this.pendingBlobs)
            {
                this.pendingBlobs.Remove(userID);
            }
        }

        private class PendingBlob
        {
            public Dictionary<int, byte[]> Fragments = new Dictionary<int, byte[]>();

            /// <summary>
            /// Known once the last fragment has come; -1 until then.
            /// </summary>
            public int FragmentCount = -1;

            public byte[] Join()
            {
                int length = 0;
                for (int i = 0; i < this.FragmentCount; i++)
                {
                    length += this.Fragments[i].Length;
                }
                byte[] content = new byte[length];
                int offset = 0;
                for (int i = 0; i < this.FragmentCount; i++)
                {
                    Buffer.BlockCopy(this.Fragments[i], 0, content, offset, this.Fragments[i].Length);
                    offset += this.Fragments[i].Length;
                }
                return content;
            }
        }
    }
}
