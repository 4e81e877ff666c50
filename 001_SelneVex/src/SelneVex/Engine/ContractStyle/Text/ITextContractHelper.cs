using SelneVex.Core;

namespace SelneVex.Engine.ContractStyle.Text
{
    /// <summary>
    /// Describes a text contract: each message runs from StartToken to EndToken.
    /// </summary>
    public interface ITextContractHelper
    {
        string StartToken { get; }

        string EndToken { get; }

        /// <summary>
        /// Returns null when the message has no valid header.
        /// </summary>
        IMessageHeader ParseMessageHeader(string message);

        bool IsRightFormatMessage(string message);

        string GetStrFromStream(byte[] buffer, int offset, int count);

        byte[] GetBytesFromStr(string text);
    }
}
