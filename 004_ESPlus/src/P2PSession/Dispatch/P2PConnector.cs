using ESPlus.Application.P2PSession;

namespace P2PSession.Dispatch
{
    /// <summary>
    /// Opens a P2P channel to the user whose address the server handed out, without waiting for
    /// it (what P2PMessageRouter does with a P2P invite).
    /// </summary>
    internal interface P2PConnector
    {
        void P2PConnectAsyn(UserAddressInfo userInfo);
    }
}
