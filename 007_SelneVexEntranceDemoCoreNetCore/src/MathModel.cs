/*
 * Serializable holder for two integer addends; it performs no arithmetic or validation itself.
 */
using System;

namespace SelneVex.EntranceDemo.Core.NetCore
{
    [Serializable]
    public class MathModel
    {
        public Int32 FirstAddEnd
        {
            get;
            set;
        }

        public Int32 SecondAddEnd
        {
            get;
            set;
        }
    }
}
