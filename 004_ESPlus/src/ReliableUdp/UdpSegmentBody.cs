using Streaming;

namespace ReliableUdp
{
    /// <summary>
    /// The body of an MTU probe: bodySize zero bytes, so the datagram has the probed size.
    /// </summary>
    internal class UdpSegmentBody : IStreamableBody
    {
        private int bodySize;

        public UdpSegmentBody(int bodySize)
        {
            this.bodySize = bodySize;
        }

        public int BodyTotalLength
        {
            get { return this.bodySize; }
        }

        public void ToStream(byte[] buffer, int offset)
        {
        }

        public static UdpSegmentBody Parse(byte[] buffer, int offset, int length)
        {
            return new UdpSegmentBody(length);
        }
    }
}
