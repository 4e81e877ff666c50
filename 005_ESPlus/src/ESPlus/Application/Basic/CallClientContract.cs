/*
 * Data holder for one integer instance ID. The constructor and accessors are marked NoInlining, so
 * the JIT keeps each one as a separate call.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class CallClientContract
    {
        /// <summary>
        /// Stays zero until the setter assigns a value.
        /// </summary>
        int instanceID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CallClientContract()
        {
            
        }
        public int InstanceID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return instanceID;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                instanceID = value;
            }
        }
    }
}
