/*
 * Carries the ID string of the user being kicked out. The setter does no checks, so null or empty
 * values are stored and returned unchanged.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class KickOutContract
    {
        string userBeKickedOut;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KickOutContract()
        {
            
        }

        public string UserBeKickedOut
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return userBeKickedOut;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                userBeKickedOut = value;
            }
        }
    }
}
