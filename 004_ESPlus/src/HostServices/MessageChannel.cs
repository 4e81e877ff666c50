namespace Transport2
{
    /// <summary>
    /// The client's request channel, as the client-side outters and handlers hold it: sends to the
    /// server or to a user (P2P first where a channel exists), and queries whose answers come back
    /// through the response queue.
    /// </summary>
    internal interface MessageChannel : PeerTransport.MessageChannel
    {
    }
}
