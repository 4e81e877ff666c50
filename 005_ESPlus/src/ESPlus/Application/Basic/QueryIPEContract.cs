/*
 * Names a single user by ID string. The setter stores whatever it is given, null included, and the
 * getter returns it unchanged.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class QueryIPEContract
    {
        string userID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryIPEContract()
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
