using System.Collections.Generic;
using SelneVex;

namespace ESPlus.Advanced
{
    /// <summary>
    /// The server engine's advanced settings. The engine reads them in Initialize, so they must be
    /// set before it.
    /// </summary>
    public interface IAdvancedController
    {
        bool DiagnosticsEnabled { get; set; }
        List<DevicePair> IncompatibleDevicePairList { get; set; }
        CustomizeInfoHandleMode CustomizeInfoHandleMode { get; set; }
        int QueueWorkerThreadCount { get; set; }
        int SocketSendBuffSize { get; set; }
        int WriteTimeoutInSecs { get; set; }
        int MaxChannelCacheSize { get; set; }
        bool IPv6Enabled { get; set; }
        bool AsynConnectionEvent { get; set; }
        int UncompletedSendingCount4Busy { get; set; }
        int TcpExpiredSpanInSecs { get; set; }
    }
}
