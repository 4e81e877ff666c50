using System;
using System.Net;

namespace SelneVex.Engine.Udp.Reliable
{
    /// <summary>
    /// A snapshot of an outbound reliable UDP session (ReliableOutSession.GetSessionState).
    /// </summary>
    public class OutUdpSessionState
    {
        public OutUdpSessionState(IPEndPoint destIPE, string sessionKey, DateTime lastBusyTime, int resendTimeout, int unconfirmedCount, ulong oldestUnconfirmedID, ulong resentCount, ulong currentStreamID, ulong maxFeedbackID, uint reserved, ushort pmtu, ulong reserved1, ulong reserved2, ulong reserved3)
        {
            this.DestIPE = destIPE;
            this.SessionKey = sessionKey;
            this.LastBusyTime = lastBusyTime;
            this.ResendTimeout = resendTimeout;
            this.UnconfirmedCount = unconfirmedCount;
            this.OldestUnconfirmedID = oldestUnconfirmedID;
            this.ResentCount = resentCount;
            this.CurrentStreamID = currentStreamID;
            this.MaxFeedbackID = maxFeedbackID;
            this.PMTU = pmtu;
        }

        public IPEndPoint DestIPE { get; private set; }
        public string SessionKey { get; private set; }
        public DateTime LastBusyTime { get; private set; }
        public int ResendTimeout { get; private set; }
        public int UnconfirmedCount { get; private set; }
        public ulong OldestUnconfirmedID { get; private set; }
        public ulong ResentCount { get; private set; }
        public ulong CurrentStreamID { get; private set; }
        public ulong MaxFeedbackID { get; private set; }
        /// <summary>
        /// The path MTU the session sends with.
        /// </summary>
        public ushort PMTU { get; private set; }
    }
}
