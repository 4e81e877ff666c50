/*
 * Describes a set of message-type keys: a settable start key, a maximum key value, push keys and a
 * membership test.
 */
using System.Collections.Generic;

namespace ESPlus.Core
{
    public interface IMessageTypeRoom
    {
        void Initialize();
        bool Contains(int messageType);
        int StartKey
        {
            get;
            set;
        }
        int MaxKeyValue
        {
            get;
        }
        IList<int> PushKeyList
        {
            get;
        }
    }
}
