/*
 * Sequential native layout for marshalling: an int, an inline array of 8 bytes, then two more
 * ints.
 */
using System.Runtime.InteropServices;

namespace Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct KeyHandle
    {
        internal int Kind;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        internal byte[] Payload;
        internal int Length;
        internal int Sequence;
    }
}
