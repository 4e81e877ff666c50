using System;
using System.Net;

namespace SelneVex.Engine.Udp.Reliable
{
    /// <summary>
    /// A snapshot of an inbound reliable UDP session (InUdpSession.GetSessionState).
    /// </summary>
    public class InUdpSessionState
    {
        public InUdpSessionState(IPEndPoint sourceIPE, string sessionKey, DateTime lastActiveTime, ulong minIDInReceivedCache, ulong maxIDInReceivedCache, int vacancyCount)
        {
            this.SourceIPE = sourceIPE;
            this.SessionKey = sessionKey;
            this.LastActiveTime = lastActiveTime;
            this.MinIDInReceivedCache = minIDInReceivedCache;
            this.MaxIDInReceivedCache = maxIDInReceivedCache;
            this.VacancyCount = vacancyCount;
        }

        public IPEndPoint SourceIPE { get; private set; }
        public string SessionKey { get; private set; }
        public DateTime LastActiveTime { get; private set; }
        public ulong MinIDInReceivedCache { get; private set; }
        public ulong MaxIDInReceivedCache { get; private set; }
        public int VacancyCount { get; private set; }
    }
}
