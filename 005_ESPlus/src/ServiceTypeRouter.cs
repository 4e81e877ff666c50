/*
 * Collects message-type rooms, checks that their key ranges do not overlap, and maps each writable
 * int property value to a name such as ClassName.PropertyName. RegisterKeys does the check, then
 * the naming, then forwards each room's push keys to the key sink, in that order. GetServiceName
 * then turns a message type into its registered name, or its number as text when none is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ESBasic.Helpers;
using ESPlus.Core;

internal class RoomManager : IServiceTypeNameMatcher
{
    private IDictionary<int, string> serviceNames;
    private List<IMessageTypeRoom> rooms;
    private IKeyRangeSink keySink;

    public RoomManager(IEnumerable<IMessageTypeRoom> roomList, IKeyRangeSink sink)
    {
        this.serviceNames = new Dictionary<int, string>();
        this.rooms = new List<IMessageTypeRoom>();
        this.keySink = null;
        // The list passed in is copied, so later changes to the caller's collection are not seen;
        // a null roomList makes this constructor throw.
        this.rooms = new List<IMessageTypeRoom>(roomList);
        this.keySink = sink;
    }
    public void SetRoomList(List<IMessageTypeRoom> roomList)
    {
        // Unlike the constructor, this keeps the caller's list itself, and null becomes an empty
        // list.
        this.rooms = roomList ?? new List<IMessageTypeRoom>();
    }
    public void SetKeyPusher(IKeyRangeSink sink)
    {
        this.keySink = sink;
    }
    public void RegisterKeys()
    {
        // Each pair of rooms is compared once; with fewer than two rooms nothing is checked.
        for (int i = 0; i < rooms.Count - 1; i++)
        {
            IMessageTypeRoom room = rooms[i];
            ESBasic.Collections.KeyScope k = new ESBasic.Collections.KeyScope(room.StartKey, room.MaxKeyValue);
            for (int j = i + 1; j < rooms.Count; j++)
            {
                var other = rooms[j];
                bool intersects = k.Intersect(new ESBasic.Collections.KeyScope(other.StartKey, other.MaxKeyValue));
                if (intersects)
                    throw new Exception(string.Format("SetMessgeTypeRoom An exception because the type of service room : {0},{1} Ranges of a.", room.GetType(), other.GetType()));
            }
        }

        foreach (IMessageTypeRoom room in rooms)
        {
            Type type = room.GetType();
            string sName = TypeHelper.GetClassSimpleName(type);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo p in properties)
            {
                if (!(p.CanWrite && p.PropertyType == typeof(int)) || p.Name == "StartKey" || p.Name == "PackageIDKeyScope") continue;
                int sValue = (int)p.GetValue(room, null);
                string s = string.Format("{0}.{1}", sName, p.Name);
                lock (serviceNames)
                {
                    // Removing first lets a later property with the same value replace the earlier
                    // name instead of making Add throw.
                    serviceNames.Remove(sValue);
                    serviceNames.Add(sValue, s);
                }
            }
        }

        if (keySink != null)
        {
            foreach (IMessageTypeRoom room in rooms)
            {
                foreach (int pushKey in room.PushKeyList)
                    keySink.AddKey(pushKey);
            }
        }
    }
    public string GetServiceName(int messageType)
    {
        string sName = messageType.ToString();
        if (serviceNames.ContainsKey(messageType))
            sName = serviceNames[messageType];
        return sName;
    }
    public void RegisterServiceName(int messageType, string serviceName)
    {
        // Only the first name for a type is kept, so a name already added by RegisterKeys is not
        // replaced.
        if (!serviceNames.ContainsKey(messageType))
            serviceNames.Add(messageType, serviceName);
    }

}
