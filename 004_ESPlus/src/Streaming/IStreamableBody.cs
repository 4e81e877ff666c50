/*
 * A body that reports its total length and writes itself into a buffer at an offset.
 */
namespace Streaming
{
    internal interface IStreamableBody
    {
        int BodyTotalLength { get; }
        void ToStream(byte[] buffer, int offset);
    }
}
