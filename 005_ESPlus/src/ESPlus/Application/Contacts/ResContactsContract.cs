/*
 * Carries a contacts response: a list of user strings given at construction and exposed through a
 * settable property.
 */
using System.Collections.Generic;

namespace ESPlus.Application.Contacts
{
    /// <summary>
    /// 好友响应
    /// </summary>
    public class ResContactsContract
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ResContactsContract(List<string> users)
        {
            this.UserList = new List<string>();
            // The caller's list object itself is stored, so passing null leaves UserList null.
            this.UserList = users;
        }


        /// <summary>
        /// 好友列表
        /// </summary>
        public List<string> UserList { get; set; }
    }
}
