namespace GramProtocol
{
    /// <summary>
    /// The 4 bytes in front of every reliable UDP packet: protocol version, packet type (0 data, 1 raw,
    /// 2 ack, 3 ping, 4 ping ack, 5 MTU probe, 6 MTU ack, 7 session reset) and the sender's session token.
    /// </summary>
    internal class GramHeader
    {
        public const int Length = 4;

        private byte gramType;
        private byte sessionToken;

        public GramHeader(byte gramType, byte sessionToken)
        {
            this.gramType = gramType;
            this.sessionToken = sessionToken;
        }

        public byte GetGramType()
        {
            return this.gramType;
        }

        public byte GetSessionToken()
        {
            return this.sessionToken;
        }

        public void WriteTo(byte[] buffer)
        {
            buffer[0] = (byte)UdpSession.ProtocolVersion;
            buffer[1] = this.gramType;
            buffer[2] = this.sessionToken;
            buffer[3] = 0;
        }

        /// <summary>
        /// Returns null when the datagram is shorter than a header or comes from another protocol version.
        /// </summary>
        public static GramHeader ReadFrom(byte[] buffer)
        {
            if (buffer.Length < Length || buffer[0] != (byte)UdpSession.ProtocolVersion)
            {
                return null;
            }
            return new GramHeader(buffer[1], buffer[2]);
        }
    }
}
