/*
 * Wraps a list of user ID strings, supplied either through the constructor or through the UserList
 * setter.
 */
using System;
using System.Collections.Generic;
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class ResUsersContract
    {
        List<String> userList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ResUsersContract(List<String> users)
        {
            userList = new List<String>(); 
            // The field keeps the caller's list reference rather than a copy. Later changes to
            // that list show through UserList, and a null argument leaves UserList null.
            this.userList = users;
        }

        public List<String> UserList
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return userList;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                userList = value;
            }
        }
    }
}
