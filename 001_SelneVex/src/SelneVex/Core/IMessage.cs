namespace SelneVex.Core
{
    /// <summary>
    /// A message a server engine received: its header and the user it came from.
    /// </summary>
    public interface IMessage
    {
        IMessageHeader Header { get; }

        UserAddress UserAddress { get; }
    }
}
