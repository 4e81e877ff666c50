using System;
using System.Text;
using Serialization2;
using System.Runtime.CompilerServices;

namespace Messaging.Timestamps
{
    internal partial class SentinelBody : MessageBody
    {
        private DateTime time;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetTimestamp()
        {
            return this.time;
        }

        public int BodyTotalLength 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Stored as an 8-byte double holding milliseconds since a reference time, which is parsed
        /// from an embedded string. Times before that reference give negative values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            TimeSpan span = this.time - DateTime.Parse(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(18426));
            double mSecond = span.TotalMilliseconds;
            byte[] mSecondBytes = BitConverter.GetBytes(mSecond);
            Buffer.BlockCopy(mSecondBytes, 0, buffer, offset, 8);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SentinelBody Deserialize(byte[] buffer, int offset, int bodyLength)
        {
            double mSeconds = BitConverter.ToDouble(buffer, offset);
            // This must parse the same reference string as ToStream, or decoded times will be
            // shifted. Exactly 8 bytes are read, whatever bodyLength says.
            DateTime time = DateTime.Parse(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(18426)).AddMilliseconds(mSeconds);
            SentinelBody re = new SentinelBody(time);
            return re;
        }
    }
}
