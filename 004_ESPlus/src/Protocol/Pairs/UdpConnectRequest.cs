/*
 * Carries a friend URI, a file id and an integer chunk size. It serializes them as a 4-byte chunk
 * size, a 4-byte id length, the UTF-8 id, a 4-byte URI length and the UTF-8 URI. BodyTotalLength
 * and ToStream each re-encode both strings, so the caller should size the buffer from
 * BodyTotalLength before calling ToStream. FromBytes reads the same layout back and checks each
 * length prefix against what remains of streamBuffer.
 */
using Protocol.Faults;
using Streaming;

namespace Protocol.Pairs
{
    partial class UdpConnectRequest : IStreamableBody
    {
        private string friendURI = "";
        private string fileID = "";
        private int chunkSize = 0;

        public UdpConnectRequest(string friendURI, string fileID, int chunkSize)
        {
            this.friendURI = friendURI;
            this.fileID = fileID;
            this.chunkSize = chunkSize;
        }

        /// <summary>
        /// Key reads and writes the friend URI, Value the file id and Code the chunk size.
        /// </summary>
        public string Key
        {
            get
            {
                return this.friendURI;
            }
            set
            {
                this.friendURI = value;
            }
        }

        public string Value
        {
            get
            {
                return this.fileID;
            }
            set
            {
                this.fileID = value;
            }
        }

        public int Code
        {
            get
            {
                return this.chunkSize;
            }
            set
            {
                this.chunkSize = value;
            }
        }

        #region Body序列化
        public int BodyTotalLength 
        {
            get 
            {
                byte[] idBytes = System.Text.Encoding.UTF8.GetBytes(fileID);
                byte[] uriBytes = System.Text.Encoding.UTF8.GetBytes(friendURI);
                // The 12 covers the chunk size and the two length prefixes; e.g. id "ab" and URI
                // "x" give 12 + 2 + 1 = 15.
                int bufferLength = 12 + idBytes.Length + uriBytes.Length;
                return bufferLength;
            }
        }

        public void ToStream(byte[] streamBuffer, int offset) 
        {
            byte[] chunkSizeBytes = System.BitConverter.GetBytes(chunkSize);
            byte[] idBytes = System.Text.Encoding.UTF8.GetBytes(fileID);
            // A null id or URI makes GetBytes throw here, just as it does in BodyTotalLength.
            byte[] idLenBytes = System.BitConverter.GetBytes(idBytes.Length);
            byte[] uriBytes = System.Text.Encoding.UTF8.GetBytes(friendURI);
            byte[] uriLenBytes = System.BitConverter.GetBytes(uriBytes.Length);

            //code
            System.Buffer.BlockCopy(chunkSizeBytes, 0, streamBuffer, offset, 4);
            //idLength
            System.Buffer.BlockCopy(idLenBytes, 0, streamBuffer, offset + 4, 4);
            //id
            System.Buffer.BlockCopy(idBytes, 0, streamBuffer, offset + 8, idBytes.Length);
            //uriLength
            System.Buffer.BlockCopy(uriLenBytes, 0, streamBuffer, offset + 8 + idBytes.Length, 4);
            //uri
            System.Buffer.BlockCopy(uriBytes, 0, streamBuffer, offset + 12 + idBytes.Length, uriBytes.Length);
        }

        public static UdpConnectRequest FromBytes(byte[] streamBuffer, int offset, int length) 
        {
            // Guarantees room for the chunk size, id length and URI length prefixes before any of
            // them is read.
            if (offset < 0 || streamBuffer.Length - offset < 12)
            {
                throw new ProtocolException("Message body is too short.");
            }
            // The first field is the chunk size, which is passed to the constructor below as
            // chunkSize.
            int bufferLength = System.BitConverter.ToInt32(streamBuffer, offset);
            int idLength = System.BitConverter.ToInt32(streamBuffer, offset + 4);
            // Bounding idLength by the bytes left after the 12 bytes of prefixes keeps the URI
            // length prefix read at offset+8+idLength inside the array.
            if (idLength < 0 || idLength > streamBuffer.Length - offset - 12)
            {
                throw new ProtocolException("Invalid id length.");
            }
            string id = System.Text.Encoding.UTF8.GetString(streamBuffer, offset + 8,idLength);
            int uriLen = System.BitConverter.ToInt32(streamBuffer, offset + 8 + idLength);
            // The URI must also fit in what remains after the prefixes and the id; e.g. a 20-byte
            // buffer at offset 0 with idLength 3 allows at most 5 URI bytes.
            if (uriLen < 0 || uriLen > streamBuffer.Length - offset - 12 - idLength)
            {
                throw new ProtocolException("Invalid uri length.");
            }
            // The URI starts after the id and its 4-byte length prefix.
            string friendURI = System.Text.Encoding.UTF8.GetString(streamBuffer, offset + 8 + idLength + 4, uriLen);

            // The constructor takes the URI, then the id, then the chunk size, which differs from
            // the order on the wire.
            UdpConnectRequest msg = new UdpConnectRequest(friendURI, id, bufferLength);
            return msg;
        }
        #endregion
    }
}
