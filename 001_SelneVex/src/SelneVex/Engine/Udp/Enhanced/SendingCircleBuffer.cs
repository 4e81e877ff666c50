using System.Collections.Generic;

using ESBasic;

namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// The packets sent and not yet acknowledged, by ID. It holds IDs spanning at most capacity; IDs are
    /// expected to rise from startID, and an ID not above the last one added means the sequence started
    /// again: the buffer is cleared and SessionResetted raised.
    /// </summary>
    internal class SendingCircleBuffer<T> where T : class
    {
        private object locker = new object();
        private SortedDictionary<ulong, T> items = new SortedDictionary<ulong, T>();
        private int capacity;
        private ulong lastAddedId;

        public event CbGeneric SessionResetted;

        public SendingCircleBuffer(int capacity, ulong startID)
        {
            this.capacity = capacity;
            this.lastAddedId = startID - 1;
        }

        public int Count
        {
            get
            {
                lock (this.locker)
                {
                    return this.items.Count;
                }
            }
        }

        /// <summary>
        /// True when the IDs held span the whole capacity, so no newer ID may be added.
        /// </summary>
        public bool GapIsFull
        {
            get
            {
                lock (this.locker)
                {
                    return this.items.Count > 0 && this.lastAddedId - this.MinId() + 1 >= (ulong)this.capacity;
                }
            }
        }

        public void Add(ulong id, T item)
        {
            bool reset = false;
            lock (this.locker)
            {
                if (id <= this.lastAddedId)
                {
                    this.items.Clear();
                    reset = true;
                }
                this.items[id] = item;
                this.lastAddedId = id;
            }
            if (reset && this.SessionResetted != null)
            {
                this.SessionResetted();
            }
        }

        public T Peek(ulong id)
        {
            lock (this.locker)
            {
                T item;
                this.items.TryGetValue(id, out item);
                return item;
            }
        }

        public void Remove(ulong id)
        {
            lock (this.locker)
            {
                this.items.Remove(id);
            }
        }

        /// <summary>
        /// Removes every ID up to and including id.
        /// </summary>
        public void RemoveSmaller(ulong id)
        {
            this.RemoveBetween(0, id);
        }

        /// <summary>
        /// Removes the IDs from first to last, both included.
        /// </summary>
        public void RemoveBetween(ulong first, ulong last)
        {
            lock (this.locker)
            {
                List<ulong> ids = new List<ulong>();
                foreach (ulong id in this.items.Keys)
                {
                    if (id > last)
                    {
                        break;
                    }
                    if (id >= first)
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

        /// <summary>
        /// The item with the smallest ID, or null.
        /// </summary>
        public T GetMinObject()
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

        private ulong MinId()
        {
            foreach (ulong id in this.items.Keys)
            {
                return id;
            }
            return 0;
        }
    }
}
