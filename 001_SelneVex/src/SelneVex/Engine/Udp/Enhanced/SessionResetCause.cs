namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// Why a UdpSession started its sequence again: the peer's session token changed, or the peer asked for it.
    /// </summary>
    internal enum SessionResetCause
    {
        IdentityChangedOnOtherside,
        SessionRebuildOnOtherside
    }
}
