using System;

namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// A data packet kept for resending: its bytes, its ID and the time it was first sent.
    /// </summary>
    internal class SentDatagram
    {
        private byte[] data;
        private ulong id;
        private DateTime createdTime = DateTime.Now;

        public SentDatagram(byte[] data, ulong id)
        {
            this.data = data;
            this.id = id;
        }

        public byte[] GetData()
        {
            return this.data;
        }

        public ulong GetId()
        {
            return this.id;
        }

        public DateTime GetCreatedTime()
        {
            return this.createdTime;
        }
    }
}
