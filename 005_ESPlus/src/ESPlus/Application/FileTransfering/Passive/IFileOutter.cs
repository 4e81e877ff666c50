/*
 * Declares the client side of file transfer, joining the base controller and the render-facing
 * events and actions with automatic re-upload after reconnecting and control of files coming from
 * a server. Each server file is addressed by a server token and a project ID.
 */
using ESPlus.FileTransceiver;
using System.IO;

namespace ESPlus.Application.FileTransfering.Passive
{
    public interface IFileOutter : IBaseFileController, IFileController4Render
    {
        /// <summary>
        /// 如果为true,则当ES断线后，断线之前正在上传的文件会自动续传。
        /// ES上线的判断依据是：成功改变P2P接收模式。
        /// </summary>
        bool AutoReUploadFile { get; set; }

        /// <summary>
        /// 从服务器接收文件：只需要提供服务器Token和项目ID。
        /// </summary>
        /// <param name="saveStream">数据将保存到该流中。</param>
        void BeginReceiveFileFromServer(string serverToken, string projectID, Stream saveStream);

        /// <summary>
        /// Same as the stream overload, but the data is saved to a path instead of a stream.
        /// </summary>
        void BeginReceiveFileFromServer(string serverToken, string projectID, string savePath);

        void RejectFileFromServer(string serverToken, string projectID);

        void CancelReceivingFromServer(string serverToken, string projectID);
    }

    
}
