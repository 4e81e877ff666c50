/*
 * Extends the shared file controller and the receiver-side controls with handling for transfers
 * that the server starts. Each server-side offer is addressed by a server token together with a
 * project ID. It can be accepted into a stream or a file path, rejected, or cancelled while it is
 * being received.
 */
using ESPlus.FileTransceiver;

namespace ESPlus.Application.FileTransfering.Passive
{
    public interface IFileOutter : IBaseFileController, IFileController4Render
    {
        /// <summary>
        /// 是否自动续传中断的上传项目。
        /// </summary>
        bool AutoReUploadFile { get; set; }
        /// <summary>
        /// 接受服务器端发起的文件传输请求。
        /// </summary>
        /// <param name="projectID">项目ID。</param>
        /// <param name="saveStream">接受完毕后，文件保存stream。</param>
        void BeginReceiveFileFromServer(string serverToken, string projectID, System.IO.Stream saveStream);
        /// <summary>
        /// 接受服务器端发起的文件传输请求，并保存到指定路径。
        /// </summary>
        void BeginReceiveFileFromServer(string serverToken, string projectID, string savePath);
        /// <summary>
        /// 拒绝服务器端发起的文件传输请求。
        /// </summary>
        void RejectFileFromServer(string serverToken, string projectID);
        /// <summary>
        /// 取消接收来自服务器的文件传输。
        /// </summary>
        void CancelReceivingFromServer(string serverToken, string projectID);
    }
}
