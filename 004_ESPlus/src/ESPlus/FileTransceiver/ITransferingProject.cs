/*
 * Read-only view of a transfer project: its ID and name, its size, both parties, and an IsSender
 * flag.
 */
namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// 文件传输项目。
    /// </summary>
    public interface ITransferingProject
    {
        string ProjectID { get; }
        string ProjectName { get; }
        /// <summary>
        /// 按字节计算的文件大小。
        /// </summary>
        ulong TotalSize { get; }
        string Sender { get; }
        string Receiver { get; }
        bool IsSender { get; }
    }
}
