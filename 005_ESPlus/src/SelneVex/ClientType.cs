/*
 * Kinds of client platform a connection can report, including server side.
 */
namespace SelneVex
{
    public enum ClientType
    {
        ServerSide, DotNET, Android, WebSocket, IOS, Mac, Xamarin, WebSocket_SSL, WxSocket, Linux, Others
    }
}
