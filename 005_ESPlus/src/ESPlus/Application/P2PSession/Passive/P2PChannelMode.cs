namespace ESPlus.Application.P2PSession.Passive
{
    /// <summary>
    /// Implicit values run 0 to 3 by order; default(P2PChannelMode) is TcpAndUdp.
    /// </summary>
    public enum P2PChannelMode
    {
        /// <summary>
        /// 同时启用Tcp和Udp模式。
        /// </summary>
        TcpAndUdp,
        /// <summary>
        /// 仅启用Tcp模式。
        /// </summary>
        Tcp,
        /// <summary>
        /// 仅启用Udp模式。
        /// </summary>
        Udp,
        /// <summary>
        /// 两个都不启用。
        /// </summary>
        None,   
    }

   
}
