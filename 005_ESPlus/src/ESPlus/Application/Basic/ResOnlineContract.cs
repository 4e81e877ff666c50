/*
 * Holds a single online flag. With no constructor declared, the implicit parameterless one leaves
 * it false until set.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class ResOnlineContract
    {
        bool online;

        public bool Online
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return online;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                online = value;
            }
        }
    }

    
}
