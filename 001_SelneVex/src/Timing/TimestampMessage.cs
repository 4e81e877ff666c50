using System;

namespace Timing
{
    /// <summary>
    /// Ping body: the time the ping was sent. The peer echoes it in its TimingPacket to measure the round trip.
    /// </summary>
    internal class TimestampMessage : BaseMessage
    {
        private DateTime timestamp;

        public TimestampMessage(DateTime timestamp)
        {
            this.timestamp = timestamp;
        }

        public DateTime GetTimestamp()
        {
            return this.timestamp;
        }

        public int BodyTotalLength
        {
            get { return 8; }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(this.timestamp.Ticks), 0, buffer, offset, 8);
        }

        public static TimestampMessage ReadFrom(byte[] buffer, int offset)
        {
            return new TimestampMessage(new DateTime(BitConverter.ToInt64(buffer, offset)));
        }
    }
}
