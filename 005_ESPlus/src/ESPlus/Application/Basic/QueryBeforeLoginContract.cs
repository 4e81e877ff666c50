/*
 * Carries an integer query type and a string content as auto-properties; neither is validated, so
 * Content may be null.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class QueryBeforeLoginContract
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryBeforeLoginContract()
        { 
        }

        public int QueryType { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string Content { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }


    }
}
