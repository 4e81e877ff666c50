/*
 * Picks the file package size for a peer from its P2P channel state, always with a zero sending
 * span. UDP peers with a known outgoing session get a size derived from the path MTU. Same-LAN TCP
 * peers get 20480 bytes. Every other case, including a missing state or any thrown exception,
 * falls back to 2048.
 */
using System;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using ESPlus.FileTransceiver;
using ESPlus.Application.P2PSession.Passive;
using FileSendingPlans;

namespace FileSending
{
    internal class P2PRoomArgs : IFileSendingPlanner
    {
        private IP2PController p2pController;

        public P2PRoomArgs(IP2PController p2pController)
        {
            this.p2pController = p2pController;
        }

        public SendingFileParas PlanFileSending(string userID, ClientType clientType)
        {
            try
            {
                P2PChannelState state = this.p2pController.GetP2PChannelState(userID, clientType);
                if (state == null)
                {
                    // No P2P channel to this user and client type, so the default size is used.
                    return new SendingFileParas { FilePackageSize = 2048, SendingSpanInMSecs = 0 };
                }

                if (state.ProtocolType == SelneVex.Core.ProtocolType.UDP)
                {
                    // Looks up the outgoing UDP session by the destination endpoint; if none is
                    // found, control falls through to the later checks.
                    OutUdpSessionState udpState = this.p2pController.GetUdpSessionStateViewer().GetOutUdpSessionState(state.DestIPE.IPEndPoint);
                    if (udpState != null)
                    {
                        // Leaves 150 bytes of each path MTU unused, so a PMTU of 1500 gives
                        // 1350-byte packages.
                        return new SendingFileParas { FilePackageSize = udpState.PMTU - 150, SendingSpanInMSecs = 0 };
                    }
                }

                // Only reached for TCP or for UDP without a session state, and needs both same LAN
                // and TCP.
                if (state.InSameLAN && state.ProtocolType == SelneVex.Core.ProtocolType.TCP)
                {
                    return new SendingFileParas { FilePackageSize = 20480, SendingSpanInMSecs = 0 };
                }

                return new SendingFileParas { FilePackageSize = 2048, SendingSpanInMSecs = 0 };
            }
            catch (Exception)
            {
                // Any failure while reading the channel or session state yields the same default
                // as no channel.
                return new SendingFileParas { FilePackageSize = 2048, SendingSpanInMSecs = 0 };
            }
        }
    }
}
