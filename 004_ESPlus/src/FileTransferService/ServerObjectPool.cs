namespace FileTransferService
{
    /// <summary>
    /// Base of the sending FileTransferManager. Its callers use the manager itself, so nothing is
    /// called through this.
    /// </summary>
    internal interface ServerObjectPool
    {
    }
}
