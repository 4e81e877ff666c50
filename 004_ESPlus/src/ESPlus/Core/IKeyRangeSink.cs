namespace ESPlus.Core
{
    /// <summary>
    /// Takes the push keys of the message-type rooms when the RoomManager registers them. The
    /// client's receive queue is the sink; the server passes none.
    /// </summary>
    internal interface IKeyRangeSink
    {
        void AddKey(int key);
    }
}
