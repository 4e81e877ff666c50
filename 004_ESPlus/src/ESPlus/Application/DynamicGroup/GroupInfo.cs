/*
 * Describes one group as an ID, a tag string and a list of member IDs, plus LocalTag, an untyped
 * slot for runtime data kept on the local side. The attribute on LocalTag keeps it out of compact
 * serialization, so it is not carried along when the group is serialized, while the other three
 * properties are.
 */
using System.Collections.Generic;
using ESPlus.Serialization;

namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 群的信息
    /// </summary>
    public class GroupInfo
    {
        /// <summary>
        /// 群ID
        /// </summary>
        private string id;
        /// <summary>
        /// 标签
        /// </summary>
        private string tag;
        /// <summary>
        /// 成员列表
        /// </summary>
        private List<string> members;
        public GroupInfo()
        { 
        
        }
        public GroupInfo(string id, string tag, List<string> members)
        {
            this.id = id;
            this.tag = tag;
            // The list is stored as given, not copied, so later changes to the caller's list show
            // up in Members, and a null list stays null.
            this.members = members;
        }

        /// <summary>
        /// 群ID
        /// </summary>
        public string ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }

        }

        /// <summary>
        /// 标签
        /// </summary>
        public string Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }
        /// <summary>
        /// 成员列表
        /// </summary>
        public List<string> Members
        {
            get
            {
                return this.members;
            }
            set
            {
                this.members = value;
            }
        }
        /// <summary>
        /// 群的本地标签，不会进行序列化。只用来保存一些在客户端或服务端的动态信息，如所有群员的聊室地址
        /// </summary>
        [NotSerializedCompactly]
        public object LocalTag { get; set; }

       
    }
}
