/*
 * Describes one file or folder offered for sending: the session ID, whether it is a folder, its
 * original path, its size, its last write time, a comment and the sender's client type. The static
 * Describe builds a filled contract from the local file system, and the other members are plain
 * stored properties.
 */
using System;
using System.IO;
using System.Linq;
using ESBasic;
using ESPlus.Rapid;
using ESPlus.Serialization;
using ESBasic.ObjectManagement;
using ESBasic.ObjectManagement.Managers;
using SelneVex;
using ESPlus.FileTransceiver;
using ESBasic.Logger;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// 单个文件传输的开启消息。
    /// </summary>
    [Serializable]
    public class BeginSendFileContract
    {
        private bool isFolder;
        /// <summary>
        /// 是否是文件夹
        /// </summary>
        public bool IsFolder { 
			get { return isFolder; }
			set { isFolder = value; }
		}
        private string originPath;
        /// <summary>
        /// 发送文件或文件夹的原始路径
        /// </summary>
        public string OriginPath { 
			get { return originPath; }
			set { originPath = value; }
		}
        private ulong totalSize;
        public ulong TotalSize {  
			get { return totalSize; }
			set { totalSize = value; }
		}
        private DateTime lastUpdateTime;
        /// <summary>
        /// 用于接收方计算网速
        /// </summary>
        public DateTime LastUpdateTime
        {
            get { return lastUpdateTime; }
            set { lastUpdateTime = value; }
        }
        private string projectID;
        /// <summary>
        /// 自作标识
        /// </summary>
        public string ProjectID { 
			get { return projectID; }
			set { projectID = value; }
		}
        private string comment;
        public string Comment { 
			get { return comment; }
			set { comment = value; }
		}
        private ClientType senderClientType;
        /// <summary>
        /// 发送者的客户端类型
        /// </summary>
        public ClientType SenderClientType { 
			get { return senderClientType; }
			set { senderClientType = value; }
		}

        /// <summary>
        /// The offer of a file or folder on this machine: its size (a folder's files together) and
        /// its last write time.
        /// </summary>
        internal static BeginSendFileContract Describe(string projectID, string fileOrDirPath, string comment, ClientType senderClientType)
        {
            // Any path that is not an existing directory is treated as a file, so a missing path
            // reaches FileInfo.Length, which throws FileNotFoundException.
            bool isFolder = Directory.Exists(fileOrDirPath);
            BeginSendFileContract contract = new BeginSendFileContract();
            contract.ProjectID = projectID;
            contract.IsFolder = isFolder;
            contract.OriginPath = fileOrDirPath;
            // For a folder, every file in all subdirectories is counted. For example, files of 100
            // and 250 bytes in different subfolders give 350, and a folder with no files gives 0.
            contract.TotalSize = isFolder ? (ulong)new DirectoryInfo(fileOrDirPath).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : (ulong)new FileInfo(fileOrDirPath).Length;
            // A folder's time is the directory's own last write time, not the time of its newest
            // file.
            contract.LastUpdateTime = isFolder ? Directory.GetLastWriteTime(fileOrDirPath) : File.GetLastWriteTime(fileOrDirPath);
            contract.Comment = comment;
            contract.SenderClientType = senderClientType;
            return contract;
        }
    }
}
