/*
 * Step a socket listener is in, from idle listening through accept and stream setup to exit.
 */
namespace SelneVex
{
    public enum ListenerSubState 
    {
        IdleSleep, //睡眠，但处于SocketListen状态
        ExcutePending, 
        ExcuteAcceptSocket, 
        ExcutePendingV6, //V6专用
        ExcuteAcceptSocketV6, //V6专用
        SetSocketOption,
        NewNetworkStream,
        SpringEstablishedEvent,
        ExitWithException,
    }
}
