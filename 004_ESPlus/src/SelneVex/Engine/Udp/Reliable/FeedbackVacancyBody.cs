using System;

namespace SelneVex.Engine.Udp.Reliable
{
    /// <summary>
    /// The receiver's report on a reliable UDP session: the lowest and highest packet IDs it holds
    /// and the IDs missing between them. On the wire: the lowest ID, the highest ID, then each
    /// missing ID, 8 bytes each.
    /// </summary>
    public class FeedbackVacancyBody : Streaming.IStreamableBody
    {
        private ulong minIDInReceivedCache;
        private ulong maxIDInReceivedCache;
        private ulong[] vacancyIDArray;

        public FeedbackVacancyBody(ulong minIDInReceivedCache, ulong maxIDInReceivedCache, ulong[] vacancyIDArray)
        {
            this.minIDInReceivedCache = minIDInReceivedCache;
            this.maxIDInReceivedCache = maxIDInReceivedCache;
            this.vacancyIDArray = vacancyIDArray ?? new ulong[0];
        }

        public ulong MinIDInReceivedCache
        {
            get { return this.minIDInReceivedCache; }
        }

        public ulong MaxIDInReceivedCache
        {
            get { return this.maxIDInReceivedCache; }
        }

        public ulong[] VacancyIDArray
        {
            get { return this.vacancyIDArray; }
        }

        public int BodyTotalLength
        {
            get { return 16 + 8 * this.vacancyIDArray.Length; }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(this.minIDInReceivedCache), 0, buffer, offset, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(this.maxIDInReceivedCache), 0, buffer, offset + 8, 8);
            for (int i = 0; i < this.vacancyIDArray.Length; i++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(this.vacancyIDArray[i]), 0, buffer, offset + 16 + 8 * i, 8);
            }
        }

        /// <summary>
        /// Reads a body of length bytes from offset on; bytes past the last whole ID are ignored.
        /// </summary>
        public static FeedbackVacancyBody Parse(byte[] buffer, int offset, int length)
        {
            ulong min = BitConverter.ToUInt64(buffer, offset);
            ulong max = BitConverter.ToUInt64(buffer, offset + 8);
            ulong[] vacancies = new ulong[(length - 16) / 8];
            for (int i = 0; i < vacancies.Length; i++)
            {
                vacancies[i] = BitConverter.ToUInt64(buffer, offset + 16 + 8 * i);
            }
            return new FeedbackVacancyBody(min, max, vacancies);
        }
    }
}
