using System;
using System.Collections.Generic;

namespace SelneVex.Boost.NetworkDisk
{
    /// <summary>
    /// One folder of a disk as INDiskOutter returns it. When Valid is false, Exception says why.
    /// A null DirectoryPath for the root means the owner shared the whole disk.
    /// </summary>
    public class SharedDirectory
    {
        public bool Valid { get; set; }

        public string Exception { get; set; }

        public string DirectoryPath { get; set; }

        public List<FileDetail> FileList { get; set; }
    }

    /// <summary>
    /// A file in a SharedDirectory. The lists sort by name, ignoring case.
    /// </summary>
    public class FileDetail : IComparable<FileDetail>
    {
        public string Name { get; set; }

        public ulong Size { get; set; }

        public DateTime CreateTime { get; set; }

        public int CompareTo(FileDetail other)
        {
            return string.Compare(this.Name, other == null ? null : other.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The quota of a network disk, in bytes.
    /// </summary>
    public class NetworkDiskState
    {
        public ulong TotalSize { get; set; }

        public ulong SizeUsed { get; set; }
    }

    /// <summary>
    /// The outcome of a disk operation; ErrorMessage says why it failed.
    /// </summary>
    public class OperationResult
    {
        public bool Succeed { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Marks a list entry as a file or a folder.
    /// </summary>
    public class FileOrDirectoryTag
    {
        public FileOrDirectoryTag(string name, ulong size, DateTime createTime, bool isFile)
        {
            this.Name = name;
            this.Size = size;
            this.CreateTime = createTime;
            this.IsFile = isFile;
        }

        public string Name { get; private set; }

        public ulong Size { get; private set; }

        public DateTime CreateTime { get; private set; }

        public bool IsFile { get; private set; }
    }

    /// <summary>
    /// What a network-disk transfer's comment says.
    /// </summary>
    public class NDiskParameters
    {
        public string NetDiskID { get; set; }
    }

    /// <summary>
    /// Reads the comment a network-disk transfer carries: "NDisk:" followed by the disk's ID
    /// (empty for the default disk). Other comments are not network-disk transfers.
    /// </summary>
    public static class Comment4NDisk
    {
        private const string Prefix = "NDisk:";

        /// <summary>
        /// Null when the comment is not a network-disk comment.
        /// </summary>
        public static NDiskParameters Parse(string comment)
        {
            if (comment == null || !comment.StartsWith(Comment4NDisk.Prefix, StringComparison.Ordinal))
            {
                return null;
            }
            NDiskParameters parameters = new NDiskParameters();
            parameters.NetDiskID = comment.Substring(Comment4NDisk.Prefix.Length);
            return parameters;
        }
    }
}
