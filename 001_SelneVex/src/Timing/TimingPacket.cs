/*
 * Serializes a 28-byte status body in BitConverter's machine byte order. It holds a timestamp as
 * double milliseconds since a fixed reference date, then the 64-bit resend count, the 64-bit
 * highest received ID and the 32-bit receive cache count. ReadFrom rebuilds the timestamp by
 * adding those milliseconds to the same reference, so both methods must keep using one constant.
 */
using System;

namespace Timing
{
    /// <summary>
    /// Body that carries a timestamp, the resend count, the highest ID received and the receive cache count.
    /// </summary>
    internal class TimingPacket : BaseMessage
    {
        private ulong maxIdReceived;
        /// <summary>
        /// The parameterless constructor leaves the timestamp at construction time, and
        /// maxIdReceived and both counts at zero.
        /// </summary>
        private DateTime timestamp = DateTime.Now;
        private ulong resendCount = 0;
        private uint recvCacheCount = 0;

        public TimingPacket()
        {
        }

        /// <summary>
        /// The resend count is taken as ulong, so a uint argument such as the one from CreateStatus
        /// converts implicitly.
        /// </summary>
        public TimingPacket(DateTime dt, ulong _resendCount, ulong maxIDReceived, uint recvCacheCount)
        {
            timestamp = dt;
            resendCount = _resendCount;
            maxIdReceived = maxIDReceived;
            this.recvCacheCount = recvCacheCount;
        }

        public int BodyTotalLength
        {
            get
            {
                // 8 + 8 + 8 + 4 bytes, matching the offsets that ToStream writes.
                return 28;
            }
        }

        public DateTime GetTimestamp()
        {
            return timestamp;
        }

        public ulong GetResendCount()
        {
            return resendCount;
        }

        public ulong GetMaxIdReceived()
        {
            return maxIdReceived;
        }

        public uint GetRecvCacheCount()
        {
            return recvCacheCount;
        }

        public void ToStream(byte[] buffer, int offset)
        {
            // A timestamp earlier than the reference gives negative milliseconds, which ReadFrom
            // turns back into the same earlier time.
            TimeSpan span = timestamp - DateTime.Parse(StringHelpers.DecodeBase64Unicode("MgAwADEAMAAtADAAMQAtADAAMQAgADAAMAA6ADAAMAA6ADAAMAA="));
            double milliseconds = span.TotalMilliseconds;
            byte[] timeBytes = BitConverter.GetBytes(milliseconds);
            Buffer.BlockCopy(timeBytes, 0, buffer, offset, 8);
            byte[] resendBytes = BitConverter.GetBytes(resendCount);
            Buffer.BlockCopy(resendBytes, 0, buffer, offset + 8, 8);
            byte[] maxIdBytes = BitConverter.GetBytes(maxIdReceived);
            Buffer.BlockCopy(maxIdBytes, 0, buffer, offset + 16, 8);
            byte[] cacheBytes = BitConverter.GetBytes(recvCacheCount);
            Buffer.BlockCopy(cacheBytes, 0, buffer, offset + 24, 4);
        }

        public static TimingPacket ReadFrom(byte[] buffer, int offset)
        {
            double milliseconds = BitConverter.ToDouble(buffer, offset);
            DateTime time = DateTime.Parse(StringHelpers.DecodeBase64Unicode("MgAwADEAMAAtADAAMQAtADAAMQAgADAAMAA6ADAAMAA6ADAAMAA=")).AddMilliseconds(milliseconds);
            ulong resend = BitConverter.ToUInt64(buffer, offset + 8);
            ulong maxId = BitConverter.ToUInt64(buffer, offset + 16);
            uint cacheCount = BitConverter.ToUInt32(buffer, offset + 24);
            return new TimingPacket(time, resend, maxId, cacheCount);
        }
    }
}
