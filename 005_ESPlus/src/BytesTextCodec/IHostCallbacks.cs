/*
 * Declares conversion between text and bytes; decoding reads only the slice given by index and
 * count.
 */
namespace BytesTextCodec
{
    internal interface IHostCallbacks
    {
        string DecodeText(byte[] bytes, int index, int count);
        byte[] EncodeText(string str);
    }
}
