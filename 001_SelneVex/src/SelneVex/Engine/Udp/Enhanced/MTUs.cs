namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// The packet sizes the session's MTU probing steps through.
    /// </summary>
    internal static class MTUs
    {
        public static readonly ushort[] MTUValueArrayInAscOrder = new ushort[] { 576, 1006, 1280, 1492, 1500 };
    }
}
