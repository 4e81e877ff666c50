/*
 * Chooses the sending parameters for a file going to a remote peer, varying only the first value
 * by the P2P channel the controller reports for that peer. A UDP channel with known outgoing
 * session state uses its PMTU minus 150, and a same-LAN TCP channel uses 20*1024. Everything else,
 * including no channel or any thrown exception, falls back to 2048.
 */
using System;
using ESPlus.FileTransceiver;
using ESPlus.Application.P2PSession.Passive;
using SelneVex.Engine.Udp.Reliable;

namespace App.FileTransfer
{
    class P2PFileSizeSelector : FileSenderBase
    {
        private IP2PController m_p2pController;

        public ESPlus.FileTransceiver.SendingFileParas ChooseFileParas(string remoteClientID)
        {
            try
            {
                P2PChannelState state = this.m_p2pController.GetP2PChannelState(remoteClientID);

                if (state == null)
                {
                    return new ESPlus.FileTransceiver.SendingFileParas(2048, 0);
                }

                if (state.ProtocolType == SelneVex.Core.ProtocolType.UDP)
                {
                    // A UDP channel with no session state falls through, and the TCP check below
                    // cannot match it, so it ends at 2048.
                    OutUdpSessionState sessionState = this.m_p2pController.GetUdpSessionStateViewer().GetOutUdpSessionState(state.DestIPE.IPEndPoint);
                    if (sessionState != null)
                    {
                        // For a PMTU of 1500 this passes 1350.
                        return new ESPlus.FileTransceiver.SendingFileParas(sessionState.PMTU - 150, 0);  
                    }
                }

                if (state.InSameLAN && state.ProtocolType == SelneVex.Core.ProtocolType.TCP)
                {
                    return new ESPlus.FileTransceiver.SendingFileParas(20*1024, 0); 
                }

                return new ESPlus.FileTransceiver.SendingFileParas(2048, 0); 
            }
            catch (System.Exception)
            {
                return new ESPlus.FileTransceiver.SendingFileParas(2048, 0); 
            }
        }
    }
}
