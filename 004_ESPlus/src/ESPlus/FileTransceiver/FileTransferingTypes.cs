/*
 * Declares the progress, completion and disruption callbacks of a file transfer, each keyed by
 * project ID. It also declares the kinds of transfer package: file data, next file in a folder,
 * new child folder, and finished.
 */
using SelneVex;
using ESBasic;
using ESBasic.Security;
using ESPlus.Serialization;

namespace ESPlus.FileTransceiver
{
    public delegate void CbFileSendedProgress(string projectID, ulong total, ulong transfered);

    public delegate void CbFileTransCompleted(string projectID);

    public delegate void CbFileTransDisruptted(string projectID, FileTransDisrupttedType disrupttedType, string cause);

    public enum PackageType
    {
        /// <summary>
        /// 文件传输包
        /// </summary>
        FileTransferingPackage =0,

        FoldTransferingNextFile=1,

        NewChildFolder=2,

        /// <summary>
        /// 文件夹（如果是文件夹传输）传输完毕
        /// </summary>
        Finished=3,
    }
}
