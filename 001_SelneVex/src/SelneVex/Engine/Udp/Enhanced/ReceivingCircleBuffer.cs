using System.Collections.Generic;

namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// The grams received and not yet read, by ID. HeadID is the next ID to read; IDs below it, IDs
    /// capacity or more above it and IDs already held are dropped. MaxID is the highest ID received.
    /// </summary>
    internal class ReceivingCircleBuffer<T> where T : class
    {
        private object locker = new object();
        private Dictionary<ulong, T> items = new Dictionary<ulong, T>();
        private int capacity;
        private ulong headId;
        private ulong maxId;

        public ReceivingCircleBuffer(int capacity, ulong startID)
        {
            this.capacity = capacity;
            this.headId = startID;
            this.maxId = startID - 1;
        }

        public ulong HeadID
        {
            get
            {
                lock (this.locker)
                {
                    return this.headId;
                }
            }
        }

        public ulong MaxID
        {
            get
            {
                lock (this.locker)
                {
                    return this.maxId;
                }
            }
        }

        public uint Count
        {
            get
            {
                lock (this.locker)
                {
                    return (uint)this.items.Count;
                }
            }
        }

        public void Add(ulong id, T item)
        {
            lock (this.locker)
            {
                if (id < this.headId || id - this.headId >= (ulong)this.capacity || this.items.ContainsKey(id))
                {
                    return;
                }
                this.items.Add(id, item);
                if (id > this.maxId)
                {
                    this.maxId = id;
                }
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

        public T PeekHead()
        {
            return this.Peek(this.HeadID);
        }

        /// <summary>
        /// Takes the gram at HeadID (null when it has not arrived) and moves HeadID on.
        /// </summary>
        public T PopHead()
        {
            lock (this.locker)
            {
                T item;
                if (this.items.TryGetValue(this.headId, out item))
                {
                    this.items.Remove(this.headId);
                    this.headId++;
                }
                return item;
            }
        }

        public ulong GetMinVacancyID()
        {
            lock (this.locker)
            {
                ulong id = this.headId;
                while (this.items.ContainsKey(id))
                {
                    id++;
                }
                return id;
            }
        }

        /// <summary>
        /// The missing IDs from HeadID up to MaxID + 1, ascending, at most maxCount of them. With nothing
        /// missing it is just MaxID + 1, the next ID expected.
        /// </summary>
        public List<ulong> GetVacancyIDs(int maxCount)
        {
            lock (this.locker)
            {
                List<ulong> ids = new List<ulong>();
                for (ulong id = this.headId; id <= this.maxId + 1 && ids.Count < maxCount; id++)
                {
                    if (!this.items.ContainsKey(id))
                    {
                        ids.Add(id);
                    }
                }
                return ids;
            }
        }
    }
}
