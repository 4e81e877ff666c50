/*
 * Holds one outgoing payload with its message id, creation time and a resend counter.
 */
using System;

namespace App.Messaging2
{
    internal class SentPacket
    {
        private System.DateTime createdAt;

        private ulong messageId;

        private byte[] payload;

        private System.DateTime timestamp;

        private int retryCount;

        public SentPacket(byte[] payload, ulong messageId)
        {
            this.payload = payload;
            this.messageId = messageId;
            // The timestamp starts equal to the creation time, and no member of this class changes
            // either one later.
            this.createdAt = System.DateTime.Now;
            this.timestamp = this.createdAt;
        }

        public ulong MessageId()
        {
            return this.messageId;
        }

        public byte[] Payload()
        {
            return this.payload;
        }

        public System.DateTime Timestamp()
        {
            return this.timestamp;
        }

        public int RetryCount()
        {
            return this.retryCount;
        }

        /// <summary>
        /// The counter starts at zero and has no cap here.
        /// </summary>
        public void IncrementRetryCount()
        {
            this.retryCount++;
        }
    }
}
