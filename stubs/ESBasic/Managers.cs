// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.ObjectManagement.Managers: thread-safe keyed collections.

using System.Collections.Generic;

namespace ESBasic.ObjectManagement.Managers
{
    public interface IObjectManager<TKey, TObject>
    {
        void Add(TKey key, TObject obj);

        TObject Get(TKey key);

        void Remove(TKey key);

        bool Contains(TKey key);

        List<TObject> GetAll();

        List<TKey> GetKeyList();
    }

    /// <summary>
    /// A thread-safe dictionary. Add replaces the object already stored under the key, and Get
    /// returns the default value for a missing key.
    /// </summary>
    public class ObjectManager<TKey, TObject> : IObjectManager<TKey, TObject>
    {
        private readonly object locker = new object();
        private readonly Dictionary<TKey, TObject> objects = new Dictionary<TKey, TObject>();
        private List<TObject> readonlyCopy = null;

        public int Count
        {
            get
            {
                lock (this.locker)
                {
                    return this.objects.Count;
                }
            }
        }

        public void Add(TKey key, TObject obj)
        {
            lock (this.locker)
            {
                this.objects[key] = obj;
                this.readonlyCopy = null;
            }
        }

        public TObject Get(TKey key)
        {
            lock (this.locker)
            {
                TObject obj;
                this.objects.TryGetValue(key, out obj);
                return obj;
            }
        }

        public void Remove(TKey key)
        {
            lock (this.locker)
            {
                if (this.objects.Remove(key))
                {
                    this.readonlyCopy = null;
                }
            }
        }

        public bool Contains(TKey key)
        {
            lock (this.locker)
            {
                return this.objects.ContainsKey(key);
            }
        }

        public void Clear()
        {
            lock (this.locker)
            {
                this.objects.Clear();
                this.readonlyCopy = null;
            }
        }

        /// <summary>
        /// A new list of the objects; the caller may change it.
        /// </summary>
        public List<TObject> GetAll()
        {
            lock (this.locker)
            {
                return new List<TObject>(this.objects.Values);
            }
        }

        /// <summary>
        /// A list of the objects that is shared until the collection changes; the caller must not
        /// change it.
        /// </summary>
        public List<TObject> GetAllReadonly()
        {
            lock (this.locker)
            {
                if (this.readonlyCopy == null)
                {
                    this.readonlyCopy = new List<TObject>(this.objects.Values);
                }
                return this.readonlyCopy;
            }
        }

        public List<TKey> GetKeyList()
        {
            lock (this.locker)
            {
                return new List<TKey>(this.objects.Keys);
            }
        }

        /// <summary>
        /// A copy of the contents.
        /// </summary>
        public Dictionary<TKey, TObject> ToDictionary()
        {
            lock (this.locker)
            {
                return new Dictionary<TKey, TObject>(this.objects);
            }
        }
    }

    /// <summary>
    /// The same thread-safe dictionary as ObjectManager, under the name other callers use.
    /// </summary>
    public class SafeDictionary<TKey, TObject> : ObjectManager<TKey, TObject>
    {
    }
}
