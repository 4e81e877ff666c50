namespace MessageReceiving
{
    /// <summary>
    /// Reads the next message from a connection or socket, or null when none is complete yet.
    /// </summary>
    internal interface IContract
    {
        MessageReceiving.ReceivedMessage Receive();
    }
}
