namespace GramProtocol
{
    /// <summary>
    /// MTU probe body: as many bytes as the probed packet size allows. The peer answers with the length that arrived.
    /// </summary>
    internal class MtuProbePacket : BaseMessage
    {
        private byte[] data;

        public MtuProbePacket(ushort size)
        {
            this.data = new byte[size];
        }

        private MtuProbePacket(byte[] data)
        {
            this.data = data;
        }

        public byte[] GetData()
        {
            return this.data;
        }

        public int BodyTotalLength
        {
            get { return this.data.Length; }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            System.Buffer.BlockCopy(this.data, 0, buffer, offset, this.data.Length);
        }

        public static MtuProbePacket ReadFrom(byte[] buffer, int offset)
        {
            byte[] bytes = new byte[buffer.Length - offset];
            System.Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            return new MtuProbePacket(bytes);
        }
    }
}
