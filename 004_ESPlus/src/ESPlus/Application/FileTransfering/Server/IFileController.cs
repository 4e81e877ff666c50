namespace ESPlus.Application.FileTransfering.Server
{
    /// <summary>
    /// Sending side. The projectID returned through BeginSendFile's out parameter is the key for
    /// GetProject, CancelTransfering and the transfer events.
    /// </summary>
    public interface IFileController : IBaseFileController, IFileController4Render
    {
        /// <summary>
        /// 开始发送文件（可以是文件夹）
        /// </summary>
        /// <param name="accepterID">接收文件这的ID</param>
        /// <param name="accepterType">接收方的类型</param>
        /// <param name="fileOrDirPath">待发送的文件路径（可以是文件夹）</param>
        /// <param name="comment">备注</param>
        /// <param name="projectID">out参数。这次文件发送项目的ID。</param>
        void BeginSendFile(string accepterID, SelneVex.ClientType accepterType, string fileOrDirPath, string comment, out string projectID);
    }
}
