using ESBasic;

namespace ESPlus.Application.P2PSession.Passive
{
    /// <summary>
    /// The client's P2P channels, reached through IRapidPassiveEngine.P2PController.
    /// </summary>
    public interface IP2PController
    {
        /// <summary>
        /// Every P2P channel of this client has closed.
        /// </summary>
        event CbGeneric AllP2PChannelClosed;

        /// <summary>
        /// The channel to that device of the user; null when there is none.
        /// </summary>
        P2PChannelState GetP2PChannelState(string userID, SelneVex.ClientType clientType);

        /// <summary>
        /// Opens a channel with that device of the user: invites the user through the server and
        /// connects to the device. Waits for the server's answer with its address, not for the
        /// channel, which is there (GetP2PChannelState) once both sides' connects are answered.
        /// </summary>
        void P2PConnect(string userID, SelneVex.ClientType clientType);

        /// <summary>
        /// The state of the reliable UDP sessions under the UDP channels.
        /// </summary>
        SelneVex.Engine.Udp.Reliable.IUdpSessionStateViewer GetUdpSessionStateViewer();
    }
}
