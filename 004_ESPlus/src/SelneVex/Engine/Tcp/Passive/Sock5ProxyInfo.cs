namespace SelneVex.Engine.Tcp.Passive
{
    /// <summary>
    /// The SOCKS5 proxy a client connects through. The engines only store it, compare it and hand
    /// it to the transport; nothing in the tree reads a member of it.
    /// </summary>
    public class Sock5ProxyInfo
    {
    }
}
