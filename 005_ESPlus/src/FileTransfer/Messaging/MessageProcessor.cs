/*
 * Entry point that hands each incoming message to the base dispatcher and returns the message it
 * produces.
 */
using MessageModels;
using FileTransferRouting;
using MessageHandling;

namespace FileTransfer.Messaging
{
    /// <summary>
    /// 文件传输消息处理器.
    /// </summary>
    internal class MessageProcessor : FileMessageHandlerBase, HandlerBase
    {
        public Message ProcessMessage(Message message)
        {
            return this.DispatchMessage(message);
        }
    }
}
