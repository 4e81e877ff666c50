using System.Collections.Generic;

namespace ReliableUdp
{
    /// <summary>
    /// Items keyed by stream ID in ascending order, released by ID or by ID range as the receiver
    /// confirms them. Thread-safe.
    /// </summary>
    internal class VacancyRanges<T> where T : class
    {
        private SortedDictionary<ulong, T> items = new SortedDictionary<ulong, T>();
        private int capacity;
        private object locker = new object();

        public VacancyRanges(int capacity)
        {
            this.capacity = capacity;
        }

        public int Count()
        {
            lock (this.locker)
            {
                return this.items.Count;
            }
        }

        /// <summary>
        /// True when count more items would exceed the capacity.
        /// </summary>
        public bool IsFull(int count)
        {
            lock (this.locker)
            {
                return this.items.Count + count > this.capacity;
            }
        }

        public void Add(ulong id, T item)
        {
            lock (this.locker)
            {
                this.items[id] = item;
            }
        }

        public T Get(ulong id)
        {
            lock (this.locker)
            {
                T item;
                this.items.TryGetValue(id, out item);
                return item;
            }
        }

        /// <summary>
        /// The item with the lowest ID, or null.
        /// </summary>
        public T GetOldest()
        {
            lock (this.locker)
            {
                foreach (T item in this.items.Values)
                {
                    return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Removes every item with an ID up to and including maxID.
        /// </summary>
        public void RemoveUpTo(ulong maxID)
        {
            this.RemoveRange(0, maxID);
        }

        /// <summary>
        /// Removes every item with an ID from minID to maxID, both included.
        /// </summary>
        public void RemoveRange(ulong minID, ulong maxID)
        {
            lock (this.locker)
            {
                List<ulong> ids = new List<ulong>();
                foreach (ulong id in this.items.Keys)
                {
                    if (id > maxID)
                    {
                        break;
                    }
                    if (id >= minID)
                    {
                        ids.Add(id);
                    }
                }
                foreach (ulong id in ids)
                {
                    this.items.Remove(id);
                }
            }
        }
    }
}
