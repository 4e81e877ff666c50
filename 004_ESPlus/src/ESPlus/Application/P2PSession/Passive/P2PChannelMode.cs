namespace ESPlus.Application.P2PSession.Passive
{
    /// <summary>
    /// The numeric values are explicit, so keep them fixed wherever the mode is stored or sent as
    /// an int.
    /// </summary>
    public enum P2PChannelMode
    {
        /// <summary>
        /// 同时使用TCP和UDP方式
        /// </summary>
        TcpAndUdp=0,
        /// <summary>
        /// 只使用TCP方式
        /// </summary>
        Tcp = 1,
        /// <summary>
        /// 只使用UDP方式
        /// </summary>
        Udp = 2,
        /// <summary>
        /// 不使用TCP和UDP
        /// </summary>
        None =3,
    }
}
