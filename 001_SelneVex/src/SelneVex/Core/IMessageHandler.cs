namespace SelneVex.Core
{
    /// <summary>
    /// Handles each message a TCP server engine receives. The bytes returned, when not null, are written
    /// back to the sender.
    /// </summary>
    public interface IMessageHandler
    {
        byte[] HandleMessage(IMessage message);
    }
}
