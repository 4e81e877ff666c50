/*
 * Message check results with Valid as 0, and the TCP or UDP protocol choice.
 */
namespace SelneVex.Core
{
    public enum MessageInvalidType { Valid, MessageSizeOverflow, InvalidHeader, InvalidToken, DataLacked, InvalidClientType }

    public enum ProtocolType { TCP, UDP }
}
