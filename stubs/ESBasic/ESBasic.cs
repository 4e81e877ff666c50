// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic: the callback delegates, Func, DataBuffer and MemoryLength.

namespace ESBasic
{
    public delegate void CbSimple();

    public delegate void CbSimpleInt(int val);

    public delegate void CbGeneric();

    public delegate void CbGeneric<T1>(T1 obj1);

    public delegate void CbGeneric<T1, T2>(T1 obj1, T2 obj2);

    public delegate void CbGeneric<T1, T2, T3>(T1 obj1, T2 obj2, T3 obj3);

    public delegate void CbGeneric<T1, T2, T3, T4>(T1 obj1, T2 obj2, T3 obj3, T4 obj4);

    public delegate void CbGeneric<T1, T2, T3, T4, T5>(T1 obj1, T2 obj2, T3 obj3, T4 obj4, T5 obj5);

    public delegate void CbGeneric<T1, T2, T3, T4, T5, T6>(T1 obj1, T2 obj2, T3 obj3, T4 obj4, T5 obj5, T6 obj6);

    /// <summary>
    /// A one-argument callback with a result. 002 names it as ESBasic.Func.
    /// </summary>
    public delegate TResult Func<T, TResult>(T obj);

    /// <summary>
    /// A window onto part of a byte array: no copy is made.
    /// </summary>
    public class DataBuffer
    {
        public DataBuffer(byte[] data, int offset, int length)
        {
            this.Data = data;
            this.Offset = offset;
            this.Length = length;
        }

        public byte[] Data { get; private set; }

        public int Offset { get; private set; }

        public int Length { get; private set; }
    }

    public static class MemoryLength
    {
        public const int KB_8 = 8 * 1024;
    }
}
