// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.Collections: sorted collections and an integer key range.

using System.Collections.Generic;

namespace ESBasic.Collections
{
    /// <summary>
    /// A thread-safe sorted set: each value is held once, in ascending order.
    /// </summary>
    public class SortedArray<T>
    {
        private readonly object locker = new object();
        private readonly List<T> items = new List<T>();
        private readonly IComparer<T> comparer = Comparer<T>.Default;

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

        public void Add(T item)
        {
            lock (this.locker)
            {
                this.AddOne(item);
            }
        }

        public void Add(IEnumerable<T> collection)
        {
            lock (this.locker)
            {
                foreach (T item in collection)
                {
                    this.AddOne(item);
                }
            }
        }

        public bool Contains(T item)
        {
            lock (this.locker)
            {
                return this.items.BinarySearch(item, this.comparer) >= 0;
            }
        }

        public void Remove(T item)
        {
            lock (this.locker)
            {
                int index = this.items.BinarySearch(item, this.comparer);
                if (index >= 0)
                {
                    this.items.RemoveAt(index);
                }
            }
        }

        public void Clear()
        {
            lock (this.locker)
            {
                this.items.Clear();
            }
        }

        /// <summary>
        /// A copy of the values in ascending order.
        /// </summary>
        public List<T> GetAll()
        {
            lock (this.locker)
            {
                return new List<T>(this.items);
            }
        }

        private void AddOne(T item)
        {
            int index = this.items.BinarySearch(item, this.comparer);
            if (index < 0)
            {
                this.items.Insert(~index, item);
            }
        }
    }

    /// <summary>
    /// A thread-safe map kept in ascending key order. Add replaces the value of a key already held;
    /// the indexer returns the default value for a missing key.
    /// </summary>
    public class SortedArray<TKey, TValue>
    {
        private readonly object locker = new object();
        private readonly SortedList<TKey, TValue> items = new SortedList<TKey, TValue>();

        public TValue this[TKey key]
        {
            get
            {
                lock (this.locker)
                {
                    TValue value;
                    this.items.TryGetValue(key, out value);
                    return value;
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (this.locker)
            {
                this.items[key] = value;
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (this.locker)
            {
                return this.items.ContainsKey(key);
            }
        }
    }

    /// <summary>
    /// A range of integer keys, both ends included.
    /// </summary>
    public class KeyScope
    {
        private readonly int minKey;
        private readonly int maxKey;

        public KeyScope(int minKey, int maxKey)
        {
            this.minKey = minKey;
            this.maxKey = maxKey;
        }

        /// <summary>
        /// Whether the two ranges share at least one key.
        /// </summary>
        public bool Intersect(KeyScope other)
        {
            return this.minKey <= other.maxKey && other.minKey <= this.maxKey;
        }
    }
}
