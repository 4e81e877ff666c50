/*
 * Steps of a listener's work, with separate V6 steps; IdleSleep is 0 and ExitWithException 8.
 */
namespace SelneVex
{
    public enum ListenerSubState
    {
        IdleSleep,
        ExcutePending,
        ExcuteAcceptSocket,
        ExcutePendingV6,
        ExcuteAcceptSocketV6,
        SetSocketOption,
        NewNetworkStream,
        SpringEstablishedEvent,
        ExitWithException
    }
}
