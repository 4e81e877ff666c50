/*
 * Enumerates why a file transfer stopped, with values fixed explicitly from 0 to 13. The
 * disruption callbacks carry one of these values together with a text cause.
 */
namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// 文件传输中断的原因。
    /// </summary>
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
        AnswerFileRequestOnOtherDevice = 12,
        UploadPausedByOffline = 13,
    }
}
