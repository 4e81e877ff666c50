/*
 * Defines the callback raised when a file is offered, and the receiver-side controls over a
 * transfer project keyed by project ID. An offer arrives through FileRequestReceived, together
 * with its name, its size, any resume item and a comment. The project can then be accepted into a
 * save path or rejected. It can also be cancelled while it runs, and looked up with GetProject.
 * FileTransferingEvents exposes the progress and completion events.
 */
using ESPlus.FileTransceiver;

namespace ESPlus.Application.FileTransfering
{
    public delegate void CbFileRequestReceived(string projectID, string senderID, SelneVex.ClientType senderType, string fileName, ulong totalSize, ResumedProjectItem resumedFileItem, string comment);
    
    public interface IFileController4Render
    {
        /// <summary>
        /// 拒绝文件请求。
        /// </summary>
        void RejectFile(string projectID);
        /// <summary>
        /// 取消传输。
        /// </summary>
        void CancelTransfering(string projectID);
        /// <summary>
        /// 开始接受文件。
        /// </summary>
        /// <param name="savePath">要保存到的路径（包含文件名）。</param>
        void BeginReceiveFile(string projectID, string savePath);
        /// <summary>
        /// 文件传输相关的事件。
        /// </summary>
        IFileTransferingEvents FileTransferingEvents { get; }
        /// <summary>
        /// 已经发起了文件请求。
        /// </summary>
        event ESBasic.CbGeneric<ITransferingProject> FileRequestSent;
        /// <summary>
        /// 收到了文件请求。这时可以调用RejectFile函数，拒绝接受文件。
        /// </summary>
        event CbFileRequestReceived FileRequestReceived;
        /// <summary>
        /// 获取传输项目。
        /// </summary>
        ITransferingProject GetProject(string projectID);
    }
}
