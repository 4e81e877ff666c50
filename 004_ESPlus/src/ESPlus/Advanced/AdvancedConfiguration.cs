using System.Collections.Generic;
using SelneVex;
using Transport;
using WorkDispatch;

namespace ESPlus.Advanced
{
    /// <summary>
    /// The server engine's advanced settings with their defaults. The transport values equal the
    /// transport's own defaults, so an engine that changes nothing runs as the bare transport does.
    /// </summary>
    internal class AdvancedConfiguration : IAdvancedController
    {
        /// <summary>
        /// When on, the engine puts a recording handler in front of the customize, basic and
        /// contacts handlers.
        /// </summary>
        public bool DiagnosticsEnabled { get; set; }

        /// <summary>
        /// Device pairs that may not be logged on with the same user at once. Null or empty allows
        /// every pair.
        /// </summary>
        public List<DevicePair> IncompatibleDevicePairList { get; set; }

        /// <summary>
        /// IocpDirectly handles information on the receiving thread; TaskQueue hands it to
        /// QueueWorkerThreadCount worker threads.
        /// </summary>
        public CustomizeInfoHandleMode CustomizeInfoHandleMode { get; set; } = CustomizeInfoHandleMode.IocpDirectly;

        public int QueueWorkerThreadCount { get; set; } = 1;

        public int SocketSendBuffSize { get; set; } = 8192;

        /// <summary>
        /// Zero or less means no write timeout.
        /// </summary>
        public int WriteTimeoutInSecs { get; set; }

        /// <summary>
        /// How many sends may stay uncompleted on a channel before it is dropped. Zero or less
        /// turns the limit off.
        /// </summary>
        public int MaxChannelCacheSize { get; set; }

        public bool IPv6Enabled { get; set; }

        public bool AsynConnectionEvent { get; set; }

        /// <summary>
        /// How many sends may wait unfinished before the channel counts as busy.
        /// </summary>
        public int UncompletedSendingCount4Busy { get; set; }

        /// <summary>
        /// A connection silent for longer than this is closed. Zero or less keeps silent
        /// connections open.
        /// </summary>
        public int TcpExpiredSpanInSecs { get; set; }

        /// <summary>
        /// The recorder of handled information, once the engine has started with diagnostics on.
        /// </summary>
        public IDiagnosticsViewer DiagnosticsViewer { get; private set; }

        /// <summary>
        /// Ties the settings to the running engine's parts.
        /// </summary>
        public void Bind(ITlsHandler transport, IDiagnosticsViewer monitor, WorkDispatcher messageQueue)
        {
            this.DiagnosticsViewer = monitor;
        }
    }
}
