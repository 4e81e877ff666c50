/*
 * Carries one string as a body of raw UTF-8 bytes with no length prefix, so the frame length must
 * tell FromBytes where the text ends. Null and empty text both serialize to zero bytes.
 */
using Streaming;

namespace Protocol.Text
{
    partial class UdpTextMessage : IStreamableBody
    {
        private string uri = "";

        public UdpTextMessage(string uri)
        {
            this.uri = uri;
        }

        public string Text
        {
            get
            {
                return this.uri;
            }
            set
            {
                this.uri = value;
            }
        }

        #region Body序列化
        public int BodyTotalLength 
        {
            get 
            {
                // This matches ToStream, which writes nothing for null or empty text, so the
                // reported length and the bytes written always agree.
                if (string.IsNullOrEmpty(uri))
                {
                    return 0;
                }
                else
                {
                    return System.Text.Encoding.UTF8.GetBytes(uri).Length;
                }
            }
        }

        public void ToStream(byte[] streamBuffer, int offset) 
        {
            if (string.IsNullOrEmpty(uri))
            {
                return;
            }

            // Multibyte characters make the byte count larger than the string's Length; e.g. "é"
            // encodes to 2 bytes.
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(uri);
            System.Buffer.BlockCopy(bs, 0, streamBuffer, offset, bs.Length);
        }

        /// <summary>
        /// With a zero length the text comes back empty, so null text round-trips as an empty
        /// string.
        /// </summary>
        public static UdpTextMessage FromBytes(byte[] streamBuffer, int offset, int length) 
        {
            // A negative length is treated like zero rather than passed to GetString.
            if (length <= 0)
            {
                return new UdpTextMessage("");
            }
            else
            {
                string uri = System.Text.Encoding.UTF8.GetString(streamBuffer, offset, length);
                return new UdpTextMessage(uri);
            }
        }
        #endregion
    }
}
