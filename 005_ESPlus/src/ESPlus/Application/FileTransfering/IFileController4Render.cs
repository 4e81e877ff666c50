using ESPlus.FileTransceiver;
using ESBasic;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// UI-facing transfer control: every call is keyed only by the project ID string, and
    /// GetProject returns the full project for display.
    /// </summary>
    public interface IFileController4Render
    {
        /// <summary>
        /// 获取文件传输的事件。
        /// </summary>
        IFileTransferingEvents FileTransferingEvents { get; }

        /// <summary>
        /// Handlers receive the whole project, so size, name, sender and receiver are available
        /// without another lookup.
        /// </summary>
        event CbGeneric<ITransferingProject> FileRequestSent;
        event CbFileRequestReceived FileRequestReceived;

        /// <summary>
        /// 拒绝接收文件。
        /// </summary>
        void RejectFile(string projectID);

        /// <summary>
        /// 取消文件传输：发送方和接受方都可以调用这个方法。
        /// </summary>
        void CancelTransfering(string projectID);

        /// <summary>
        /// 开始接收文件：只有接收方才能调用这个方法。
        /// </summary>
        /// <param name="projectID">传输项目ID</param>
        /// <param name="savePath">文件保存路径或者目录保存路径</param>
        void BeginReceiveFile(string projectID, string savePath);

        /// <summary>
        /// 获取传输项目
        /// </summary>
        ITransferingProject GetProject(string projectID);

    }

   
}
