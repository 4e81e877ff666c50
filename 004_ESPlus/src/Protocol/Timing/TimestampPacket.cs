/*
 * Encodes a DateTime as an 8-byte double count of milliseconds elapsed since a reference time
 * parsed from a fixed string. It rebuilds the value by adding those milliseconds back to the same
 * reference.
 */
using System;
using System.Text;
using Streaming;

namespace Protocol.Timing
{
    partial class TimestampPacket : IStreamableBody
    {
        private DateTime time;

        public TimestampPacket(DateTime time)
        {
            this.time = time;
        }

        public DateTime Timestamp
        {
            get
            {
                return this.time;
            }
        }
 
        #region Body序列化
        public int BodyTotalLength 
        {
            get 
            {
                return 8;//一个double类型
            }
        }

        public void ToStream(byte[] streamBuffer, int offset) 
        {
            // A time earlier than the reference gives a negative span, which is stored as a
            // negative double, and the reference string is parsed again on every call.
            System.TimeSpan span = time - System.DateTime.Parse("1970-01-01 08:00:00");
            double milliseconds = span.TotalMilliseconds;

            byte[] timeBytes = System.BitConverter.GetBytes(milliseconds);
            System.Buffer.BlockCopy(timeBytes, 0, streamBuffer, offset, 8);
        }

        public static TimestampPacket FromBytes(byte[] streamBuffer, int offset, int length) 
        {
            // Reads the 8 bytes written by ToStream in the machine's byte order.
            double milliseconds = System.BitConverter.ToDouble(streamBuffer, offset);
            DateTime dt = System.DateTime.Parse("1970-01-01 08:00:00");
            dt = dt.AddMilliseconds(milliseconds);

            TimestampPacket msg = new TimestampPacket(dt);
            return msg;
        }
        #endregion
    }
}
