namespace SelneVex.Engine.ContractStyle.Stream
{
    /// <summary>
    /// Describes a stream contract: a header of MessageHeaderLength bytes that starts with MessageStartToken.
    /// </summary>
    public interface IStreamContractHelper
    {
        int MessageHeaderLength { get; }

        int MessageStartToken { get; }

        /// <summary>
        /// Returns null when the bytes are no header.
        /// </summary>
        IStreamMessageHeader ParseMessageHeader(byte[] buffer, int offset);
    }
}
