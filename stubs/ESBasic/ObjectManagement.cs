// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.ObjectManagement: a fixed-size first-in first-out queue.

namespace ESBasic.ObjectManagement
{
    /// <summary>
    /// A thread-safe queue that holds at most capacity items. Enqueue on a full queue refuses the
    /// item and returns false; nothing is overwritten.
    /// </summary>
    public class CircleQueue<T>
    {
        private readonly object locker = new object();
        private readonly T[] items;
        private int head = 0;
        private int count = 0;

        public CircleQueue(int capacity)
        {
            this.items = new T[capacity > 0 ? capacity : 1];
        }

        public int Count
        {
            get
            {
                lock (this.locker)
                {
                    return this.count;
                }
            }
        }

        public bool Full
        {
            get
            {
                lock (this.locker)
                {
                    return this.count == this.items.Length;
                }
            }
        }

        public bool Enqueue(T item)
        {
            lock (this.locker)
            {
                if (this.count == this.items.Length)
                {
                    return false;
                }
                this.items[(this.head + this.count) % this.items.Length] = item;
                this.count++;
                return true;
            }
        }

        /// <summary>
        /// Returns the oldest item, or the default value when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            T item;
            this.Dequeue(out item);
            return item;
        }

        public bool Dequeue(out T item)
        {
            lock (this.locker)
            {
                if (this.count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = this.items[this.head];
                this.items[this.head] = default(T);
                this.head = (this.head + 1) % this.items.Length;
                this.count--;
                return true;
            }
        }

        public void Clear()
        {
            lock (this.locker)
            {
                for (int i = 0; i < this.items.Length; i++)
                {
                    this.items[i] = default(T);
                }
                this.head = 0;
                this.count = 0;
            }
        }
    }
}
