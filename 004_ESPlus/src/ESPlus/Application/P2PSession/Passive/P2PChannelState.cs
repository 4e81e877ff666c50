using System;
using System.Threading;
using SelneVex;
using SelneVex.Core;

namespace ESPlus.Application.P2PSession.Passive
{
    /// <summary>
    /// One open P2P channel to another user's device, as the channel managers keep it.
    /// </summary>
    public class P2PChannelState
    {
        private int sentCount;

        public P2PChannelState(string destUserID, ClientType destClientType, ProtocolType protocolType, AgileIPE destIPE, DateTime createTime, bool allowNotification, bool originator)
        {
            this.DestUserID = destUserID;
            this.ProtocolType = protocolType;
            this.DestIPE = destIPE;
        }

        public string DestUserID { get; private set; }

        public ProtocolType ProtocolType { get; private set; }

        public AgileIPE DestIPE { get; private set; }

        /// <summary>
        /// A disabled channel is kept but not used for sending.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Every channel the client opens delivers in order: TCP, or UDP through the reliable UDP
        /// engine (P2PChannels2.P2PChannelManager starts it with reliable = true).
        /// </summary>
        public bool Reliable
        {
            get { return true; }
        }

        /// <summary>
        /// The channel runs to the peer's private (LAN) address, as P2PChannels2.P2PChannelManager
        /// connects a peer behind the same public IP.
        /// </summary>
        public bool InSameLAN
        {
            get
            {
                byte[] b = this.DestIPE.IPEndPoint.Address.GetAddressBytes();
                return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168));
            }
        }

        public void MessageSent()
        {
            Interlocked.Increment(ref this.sentCount);
        }
    }
}
