namespace SelneVex
{
    /// <summary>
    /// Tells the accept engine how many connections its owner holds, so it can stop accepting at the limit.
    /// </summary>
    internal interface IConnectionCounter
    {
        int GetConnectionCount();
    }
}
