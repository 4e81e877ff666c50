/*
 * Lists why a file transfer can stop before it completes, each with a fixed value from 0 to 11.
 */
namespace ESPlus.FileTransceiver
{
    public enum FileTransDisrupttedType
    {
        RejectAccepting = 0,
        ActiveCancel = 1,
        DestCancel = 2,
        DestOffline = 3,
        ReliableP2PChannelClosed = 4,
        SelfOffline = 5,
        InnerError = 6,
        DestInnerError = 7,
        NetworkSpeedSlow = 8,
        ReadFileBlocked = 9,
        SendThreadNotStarted = 10,
        Timeout4FirstPackage = 11,
    }
}
