/*
 * Makes distinct names by appending an embedded string and a process-wide counter value to the
 * given name.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace UniqueIds
{
    static class UniqueIdGenerator
    {
        private static Int32 incrementID = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string NextUniqueId(string Name)
        {           
            // The increment is atomic, and the first call gets 1.
            Int32 id = Interlocked.Increment(ref incrementID);
            return (Name + EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(1444) + id.ToString());
        }
    }
}
