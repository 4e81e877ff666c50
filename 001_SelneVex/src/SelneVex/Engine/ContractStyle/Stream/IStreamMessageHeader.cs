using SelneVex.Core;

namespace SelneVex.Engine.ContractStyle.Stream
{
    /// <summary>
    /// The fixed-size header of a stream message: its start token and the length of the body after it.
    /// </summary>
    public interface IStreamMessageHeader : IMessageHeader
    {
        int StartToken { get; }

        int MessageBodyLength { get; }
    }
}
