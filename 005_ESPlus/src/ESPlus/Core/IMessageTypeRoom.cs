/*
 * Declares a room of message type numbers that starts at a key and has a maximum key, a membership
 * test and a list of push keys. A separate matcher maps a message type to a service name.
 */
using System;
using System.Collections.Generic;

namespace ESPlus.Core
{
    /// <summary>
    /// 消息类型房间。
    /// 每个房间由一个起始的key（整数）。
    /// </summary>
    public interface IMessageTypeRoom
    {
        void Initialize();

        bool Contains(Int32 messageType);

        /// <summary>
        /// 起始消息类型数值。
        /// </summary>
        Int32 StartKey { get; set; }

        Int32 MaxKeyValue { get; }

        IList<Int32> PushKeyList { get; }
       
    }

    public interface IServiceTypeNameMatcher
    {
        string GetServiceName(Int32 messageType);
    }
}
