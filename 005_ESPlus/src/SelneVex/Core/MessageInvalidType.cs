/*
 * Validation outcomes for an incoming message; Valid is the only success value.
 */
namespace SelneVex.Core
{
    public enum MessageInvalidType
    {
        Valid, MessageSizeOverflow, InvalidHeader, InvalidToken, DataLacked, InvalidClientType
    }
}
