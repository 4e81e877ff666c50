/*
 * Adds a session key and a lookup of user state by user ID to the connection info and the text
 * codec.
 */
namespace UserStateManagement
{
    internal interface ITextEncoder : KLbtCfyDg5HH7MEgqwX.ConnectionInfo, BytesTextCodec.IHostCallbacks
    {
        byte[] GetSessionKey();
        Cloning.IMessageHeader FindUserState(string userID);
        bool HasUserState(string userID);
    }
}
