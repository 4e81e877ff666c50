/*
 * Compile-time integer codes tagging kinds of information; all five values, 0 through 4, are
 * distinct.
 */
using System;

namespace SelneVex.EntranceDemo.Core.NetCore
{
    public static class InformationTypes
    {
        public const Int32 TextChat = 0;

        public const Int32 TextChat4Transit = 1;

        public const Int32 ImageChat = 2;

        public const Int32 RecallMsg = 3;

        public const Int32 ClientSyncCallServer = 4;
    }
}
