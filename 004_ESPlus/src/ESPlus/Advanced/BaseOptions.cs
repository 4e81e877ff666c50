namespace ESPlus.Advanced
{
    /// <summary>
    /// Client engine settings, read once by the engine's Initialize (and QueryBeforeLogin), so they
    /// must be set before it.
    /// </summary>
    public class BaseOptions
    {
        /// <summary>
        /// Whether query responses that never come are checked for and timed out.
        /// </summary>
        public bool CheckResponseTTL4Query { get; set; }

        /// <summary>
        /// How long, in seconds, the record of an interrupted receive is kept for resuming. The
        /// server engine keeps its own for 300 seconds.
        /// </summary>
        public int TempFile4ResumedTTL { get; set; } = 300;

        public bool UseWorkThreadPool { get; set; }

        /// <summary>
        /// How long a file transfer may make no progress before it is cut.
        /// </summary>
        public int CheckFileZeroSpeedSpanInSecs { get; set; }

        /// <summary>
        /// Zero or less means no write timeout.
        /// </summary>
        public int WriteTimeoutInSecs { get; set; }

        public int SocketSendBuffSize { get; set; }

        public int SocketReceiveBuffSize { get; set; }

        /// <summary>
        /// How many sends may wait unfinished before the channel counts as busy.
        /// </summary>
        public int UncompletedSendingCount4Busy { get; set; }
    }
}
