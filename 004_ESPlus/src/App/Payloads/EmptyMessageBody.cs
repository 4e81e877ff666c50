/*
 * Serves as a message body that reports zero length and writes nothing into the target buffer.
 */
namespace App.Payloads
{
    internal class EmptyMessageBody : Streaming.IStreamableBody
    {
        public int BodyTotalLength
        {
            get
            {
                return 0;
            }
        }

        public void ToStream(byte[] value, int startIndex)
        {
        }
    }
}
