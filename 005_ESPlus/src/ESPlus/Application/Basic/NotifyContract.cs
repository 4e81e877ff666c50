/*
 * Holds two integers, Num1 and Num2, behind plain accessors marked NoInlining; the class gives
 * neither value a meaning or a range.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class NotifyContract
    {
        /// <summary>
        /// Both fields start at zero and keep that value until their setters run.
        /// </summary>
        int num1;
        int num2;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NotifyContract()
        {
            
        }

        public int Num1
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return num1;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                num1 = value;
            }
        }
        public int Num2
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return num2;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                num2 = value;
            }
        }
    }
}
