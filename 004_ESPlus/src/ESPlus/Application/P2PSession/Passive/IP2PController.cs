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
    }
}
