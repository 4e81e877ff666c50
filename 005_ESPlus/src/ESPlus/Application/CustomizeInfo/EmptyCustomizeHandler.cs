namespace ESPlus.Application.CustomizeInfo
{
    /// <summary> 一个空的自定义数据处理器。
    /// </summary>
    public class EmptyCustomizeHandler : ICustomizeHandler
    {
        /// <summary> 获取状态信息。如果不是查询请求则忽略该调用，requestInfoType、requestInfo可能为null。
        /// </summary>
        /// <param name="sourceUserID">发起者的标识。</param>
        /// <param name="requestInfoType"></param>
        /// <param name="requestInfo">可以为null。</param>
        /// <returns>需返回大于零字节的byte数据。</returns>
        public byte[] HandleQuery(string sourceUserID, int requestInfoType, byte[] requestInfo)
        {
            // Every query gets null, whatever the sender, type or request, so callers must cope
            // with a null reply.
            return null;
        }

        /// <summary> 发送状态信息，仅处理按规则指定的消息类型的消息，而非所有上级收到的消息。处理自己发送的状态信息。
        /// </summary>
        /// <param name="sourceUserID">发起者的标识。</param>
        /// <param name="informationType"></param>
        /// <param name="info"></param>
        public void HandleInformation(string sourceUserID, int informationType, byte[] info)
        {
            // Information is discarded and no state is kept, so repeated calls change nothing.
            return;
        }
    }
}
