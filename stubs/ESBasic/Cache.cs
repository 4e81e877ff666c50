// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.ObjectManagement.Cache: a one-to-one mapping that can be read both ways.

using System.Collections.Generic;

namespace ESBasic.ObjectManagement.Cache
{
    /// <summary>
    /// A thread-safe one-to-one mapping between T1 values and T2 values. Adding a pair removes any
    /// earlier pair that used either of its values. A Get for a missing value returns the default.
    /// </summary>
    public class BidirectionalMapping<T1, T2>
    {
        private readonly object locker = new object();
        private readonly Dictionary<T1, T2> t1ToT2 = new Dictionary<T1, T2>();
        private readonly Dictionary<T2, T1> t2ToT1 = new Dictionary<T2, T1>();

        public void Add(T1 t1, T2 t2)
        {
            lock (this.locker)
            {
                T2 oldT2;
                if (this.t1ToT2.TryGetValue(t1, out oldT2))
                {
                    this.t2ToT1.Remove(oldT2);
                }
                T1 oldT1;
                if (this.t2ToT1.TryGetValue(t2, out oldT1))
                {
                    this.t1ToT2.Remove(oldT1);
                }
                this.t1ToT2[t1] = t2;
                this.t2ToT1[t2] = t1;
            }
        }

        public bool ContainsT1(T1 t1)
        {
            lock (this.locker)
            {
                return this.t1ToT2.ContainsKey(t1);
            }
        }

        public bool ContainsT2(T2 t2)
        {
            lock (this.locker)
            {
                return this.t2ToT1.ContainsKey(t2);
            }
        }

        public T1 GetT1(T2 t2)
        {
            lock (this.locker)
            {
                T1 t1;
                this.t2ToT1.TryGetValue(t2, out t1);
                return t1;
            }
        }

        public T2 GetT2(T1 t1)
        {
            lock (this.locker)
            {
                T2 t2;
                this.t1ToT2.TryGetValue(t1, out t2);
                return t2;
            }
        }

        public List<T1> GetAllT1ListCopy()
        {
            lock (this.locker)
            {
                return new List<T1>(this.t1ToT2.Keys);
            }
        }

        public List<T2> GetAllT2ListCopy()
        {
            lock (this.locker)
            {
                return new List<T2>(this.t2ToT1.Keys);
            }
        }
    }
}
