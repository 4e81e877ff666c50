namespace SelneVex.Core
{
    /// <summary>
    /// How messages are framed: a fixed header giving the body length (Stream) or start and end tokens (Text).
    /// </summary>
    public enum ContractFormatStyle
    {
        Stream,
        Text
    }
}
