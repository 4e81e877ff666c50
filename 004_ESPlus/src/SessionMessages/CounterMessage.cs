/*
 * Carries one int counter as a fixed four-byte message body, written and read with BitConverter in
 * the machine's native byte order, so both ends need the same endianness.
 */
namespace SessionMessages
{
    using System;

    internal partial class CounterMessage : MessageBody
    {
        public int GetCounter() => this.counter;
        private int counter;

        public CounterMessage(int counter)
        {
            this.counter = counter;
        }

        public int BodyTotalLength
        {
            get
            {
                return 4;
            }
        }

        public void ToStream(byte[] buffer, int offset)
        {
            byte[] bytes = BitConverter.GetBytes(this.counter);
            // The buffer must hold at least four bytes from offset, or BlockCopy throws.
            Buffer.BlockCopy(bytes, 0, buffer, offset, 4);
        }

        public static CounterMessage FromStream(byte[] buffer, int offset, int length)
        {
            // The length argument is not used; four bytes are read from offset. On a little-endian
            // machine, bytes 01 00 00 00 give 1.
            int value = BitConverter.ToInt32(buffer, offset);
            return new CounterMessage(value);
        }
    }
}
