namespace SelneVex.Core
{
    /// <summary>
    /// The header a contract helper parses from a received message.
    /// </summary>
    public interface IMessageHeader
    {
    }
}
