/*
 * Wraps one user ID string. Its NoInlining accessors store and return the value with no checks.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class QueryOnlineContract
    {
        /// <summary>
        /// Null until set, because the constructor leaves it untouched.
        /// </summary>
        string userID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryOnlineContract()
        {
            
        }

        public string UserID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return userID;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                userID = value;
            }
        }

 
 
    }
}
