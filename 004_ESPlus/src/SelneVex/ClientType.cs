/*
 * WxSocket is pinned at 8, so 7 is unused, Linux is 9 and Others 10.
 */
namespace SelneVex
{
    public enum ClientType { ServerSide, DotNET, Android, WebSocket, IOS, Mac, Xamarin, WxSocket = 8, Linux, Others }
    public enum ActionTypeOnChannelIsBusy { Continue, Discard }
}
