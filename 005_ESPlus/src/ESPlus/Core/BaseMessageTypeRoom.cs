/*
 * Gives a message-type room its key range. Initialize shifts each writable public int property by
 * StartKey and records the highest result in MaxKeyValue. Contains then tests whether a type falls
 * in that inclusive range, so StartKey must be set before Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ESPlus.Core
{
    public abstract class BaseMessageTypeRoom : IMessageTypeRoom
    {
        private int startKey;
        private int maxKeyValue;

        public int StartKey { get => startKey; set => startKey = value; }
        public int MaxKeyValue { get => maxKeyValue; }


        public virtual void Initialize() 
        {
            // Starting from startKey keeps the range from StartKey to MaxKeyValue valid even when
            // no property gets shifted.
            maxKeyValue = startKey;
            Type t = this.GetType();
            PropertyInfo[] properties = t.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo p = properties[i];
                // StartKey and PackageIDKeyScope are skipped so they keep their unshifted values.
                if (!p.CanWrite || p.PropertyType != typeof(int) || p.Name == "StartKey" || p.Name == "PackageIDKeyScope") continue;
                int v = (int)p.GetValue(this, null);
                // For example, StartKey 1000 and a property holding 5 give 1005; each call adds
                // startKey again.
                int num = v + startKey;
                bool flag = num > maxKeyValue;
                if (flag) 
                {
                    maxKeyValue = num;
                }
                p.SetValue(this, num, null);
            }
        }

        public virtual bool Contains(int messageType)
        {
            // Both ends are inclusive: with range 1000..1005, 1005 matches and 1006 does not.
            return startKey <= messageType && !(maxKeyValue < messageType);
        }

        public virtual IList<int> PushKeyList
        {
            get
            {
                return new List<int>();
            }
        }

    }
}
