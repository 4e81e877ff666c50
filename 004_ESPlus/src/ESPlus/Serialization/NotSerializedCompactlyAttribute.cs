/*
 * Defines a data-free marker attribute for properties and fields, plus two internal helpers that
 * return the constants true and false.
 */
using System;
using System.Runtime.CompilerServices;

namespace ESPlus.Serialization
{
    /// <summary>
    /// 该属性用于属性和字段定义，标识该属性或字段不被序列化。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class NotSerializedCompactlyAttribute : Attribute
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NotSerializedCompactlyAttribute()
        {
        }

        /// <summary>
        /// NoInlining keeps each helper a real call rather than a constant folded into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsCompactEnabled() => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsCompactDisabled() => false;
    }
}
