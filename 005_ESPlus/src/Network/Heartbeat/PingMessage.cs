/*
 * Carries an acknowledgement for send pieces: a timestamp, the cumulative acknowledged index, a
 * discontinuous index, and a vacancy flag with its vacancy index. ToStream and Deserialize mirror
 * each other over a fixed 32-byte body, so the field order and offsets must stay identical in
 * both. The timestamp travels as a double count of milliseconds from a base date parsed from
 * embedded text. Sender and receiver must therefore load the same text for the time to come back
 * unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using SelneVex;

namespace Network.Heartbeat
{
    /// <summary>
    /// 发送片确认
    /// </summary>
    partial class PingMessage : MessageBody
    {
        DateTime ackTime; //确认时间
        ulong ackIndex; //确认的发送片索引(索引序)
        ulong discontinuousIndex; //确认的发送片不连续索引(当前的空位索引)
        uint vacancyFlag; //当本字段为0时表示无空位；1表示有空位，并且空位索引由vacancyIndex确定。

        /// <summary>
        /// 空位索引。
        /// 本字段表示当前接收端点收到的发送片不连续的索引。
        /// </summary>
        int vacancyIndex;

        public PingMessage(DateTime ackTime, ulong ackIndex, ulong discontinuousIndex, uint vacancyFlag, int vacancyIndex)
        {
            this.ackTime = ackTime;
            this.ackIndex = ackIndex;
            this.discontinuousIndex = discontinuousIndex;
            this.vacancyFlag = vacancyFlag;
            this.vacancyIndex = vacancyIndex;
        }

        /// <summary>
        /// Fixed layout at offsets 0, 8, 16, 24 and 28: the time as 8 bytes, ackIndex as 8,
        /// discontinuousIndex as 8, vacancyFlag as 4 and vacancyIndex as 4. The caller's buffer
        /// must hold 32 bytes from bodyStartIndex.
        /// </summary>
        public int BodyTotalLength
        {
            get { return 32; }
        }

        /// <summary>
        /// 确认时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetTimestamp() { return ackTime; }

        /// <summary>
        /// 确认的发送片索引，等同于累计确认号，用发送片的收发计数来体现
        /// </summary>
        /// <returns></returns>
        public ulong GetSenderId() { return ackIndex; }

        /// <summary>
        /// 不连续发送序列号中需要确认的序列号(发送片不连续索引)
        /// </summary>
        /// <returns></returns>
        public ulong GetReceiverId() { return discontinuousIndex; }

        /// <summary>
        /// 当本值为0时表示无空位,1表示有空位，并且空位索引由GetSequence确定。
        /// </summary>
        public uint GetFlags() { return vacancyFlag; }


        /// <summary>
        /// 空位索引
        /// </summary>
        /// <returns></returns>
        public int GetSequence() { return vacancyIndex; }

        public void ToStream(byte[] bodyStreamArray, int bodyStartIndex)
        {
            byte[] bytesArray;
            //时间信息
            double totalMilliseconds = (ackTime - DateTime.Parse(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(18426))).TotalMilliseconds;
            bytesArray = BitConverter.GetBytes(totalMilliseconds);
            Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex, 8);

            bytesArray = BitConverter.GetBytes(ackIndex);
            Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex + 8, 8);

            bytesArray = BitConverter.GetBytes(discontinuousIndex);
            Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex + 16, 8);

            bytesArray = BitConverter.GetBytes(vacancyFlag);
            Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex + 24, 4);

            bytesArray = BitConverter.GetBytes(vacancyIndex);
            Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex + 28, 4);
        }

        /// <summary>
        /// bodyLength is not checked: exactly 32 bytes are read from bodyStartIndex, and a source
        /// too short for that makes BitConverter throw.
        /// </summary>
        public static PingMessage Deserialize(byte[] bodyDataSource, int bodyStartIndex, int bodyLength)
        {
            double totalMilliseconds = BitConverter.ToDouble(bodyDataSource, bodyStartIndex);
            // The same embedded text must parse to the same base date here as in ToStream, or
            // every received timestamp shifts by the difference.
            DateTime date = DateTime.Parse(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(18426)).AddMilliseconds(totalMilliseconds);
            ulong confirmedIndex = BitConverter.ToUInt64(bodyDataSource, bodyStartIndex + 8);
            ulong gapIndex = BitConverter.ToUInt64(bodyDataSource, bodyStartIndex + 16);
            uint flag = BitConverter.ToUInt32(bodyDataSource, bodyStartIndex + 24);
            int gapPosition = BitConverter.ToInt32(bodyDataSource, bodyStartIndex + 28);

            return new PingMessage(date, confirmedIndex, gapIndex, flag, gapPosition);
        }
    }
}
