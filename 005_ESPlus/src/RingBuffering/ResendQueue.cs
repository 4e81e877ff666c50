/*
 * Keeps items in a fixed array indexed by sequence number; a sequence maps to slot (sequence -
 * baseSequence) mod capacity. lowestSequence and highestSequence bound the window that lookups
 * accept, and anything outside it reads as null or false. StoreAt writes under the lock and only
 * raises highestSequence. SkipEmptySlots moves lowestSequence and currentIndex forward together.
 * The handler chain is updated without locking.
 */
using System;
using System.Threading;
using ESBasic;

namespace RingBuffering
{
    internal class ResendQueue<T> where T : class
    {
        private object locker;
        private T[] items;
        private int currentIndex;
        private ulong baseSequence;
        private CbGeneric handlers;
        private ulong lowestSequence;
        private ulong highestSequence;

        /// <summary>
        /// Combines with a snapshot and installs it only if the field still holds that snapshot; if
        /// another thread changed it first, the loop retries from the value that thread installed.
        /// </summary>
        public void AddHandler(CbGeneric handler)
        {
            CbGeneric current = this.handlers;
            CbGeneric previous;
            do
            {
                previous = current;
                CbGeneric combined = (CbGeneric)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<CbGeneric>(ref this.handlers, combined, previous);
            }
            while ((object)current != (object)previous);
        }

        /// <summary>
        /// Same retry loop as AddHandler; removing a handler that is not in the chain leaves it
        /// unchanged.
        /// </summary>
        public void RemoveHandler(CbGeneric handler)
        {
            CbGeneric current = this.handlers;
            CbGeneric previous;
            do
            {
                previous = current;
                CbGeneric remaining = (CbGeneric)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<CbGeneric>(ref this.handlers, remaining, previous);
            }
            while ((object)current != (object)previous);
        }

        public ulong GetLowestSequence()
        {
            return this.lowestSequence;
        }

        public ulong GetHighestSequence()
        {
            return this.highestSequence;
        }

        public bool IsOverCapacity(int count)
        {
            // Width of the window compared with capacity minus one, less the room asked for: with
            // capacity 100, lowest 10 and count 5, highest 60 gives 50 >= 94, false, and highest
            // 104 gives true.
            return (int)(this.highestSequence - this.lowestSequence) >= this.items.Length - 1 - count;
        }

        public long GetCapacity()
        {
            return this.items.Length;
        }

        public int GetCount()
        {
            int count = 0;
            // Walks every sequence in the window, so the cost grows with window width; when
            // highest is below lowest the count is zero.
            for (ulong sequence = this.lowestSequence; sequence <= this.highestSequence; sequence++)
            {
                ulong index = (sequence - this.baseSequence) % (ulong)this.items.Length;
                if (this.items[index] != null)
                {
                    count++;
                }
            }
            return count;
        }

        public void StoreAt(ulong sequence, T item)
        {
            lock (this.locker)
            {
                // Example: capacity 8, base 0, sequence 13 gives slot 5, and sequence 5 or 21
                // would share it, so the later store replaces the earlier item.
                ulong index = (sequence - this.baseSequence) % (ulong)this.items.Length;
                this.items[index] = item;
                // highestSequence never decreases here, even when a null is stored.
                if (sequence > this.highestSequence)
                {
                    this.highestSequence = sequence;
                }
            }
        }

        private void SkipEmptySlots()
        {
            // Stops at the first filled slot or once lowestSequence passes highestSequence, and
            // wraps currentIndex around the array.
            while (this.lowestSequence <= this.highestSequence && this.items[this.currentIndex] == null)
            {
                this.currentIndex = (this.currentIndex + 1) % this.items.Length;
                this.lowestSequence++;
            }
        }

        public T GetAt(ulong sequence)
        {
            // Outside the window this returns null, since T is a class.
            if (sequence > this.highestSequence || sequence < this.lowestSequence)
            {
                return default(T);
            }
            ulong index = (sequence - this.baseSequence) % (ulong)this.items.Length;
            return this.items[index];
        }

        public bool ContainsSequence(ulong sequence)
        {
            if (sequence > this.highestSequence || sequence < this.lowestSequence)
            {
                return false;
            }
            ulong index = (sequence - this.baseSequence) % (ulong)this.items.Length;
            return this.items[index] != null;
        }

        /// <summary>
        /// Returns whatever occupies currentIndex, which may be null.
        /// </summary>
        public T GetCurrent()
        {
            return this.items[this.currentIndex];
        }
    }
}
