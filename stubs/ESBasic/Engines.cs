// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.Threading.Engines: cycle engines and a worker-thread engine.

using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace ESBasic.Threading.Engines
{
    /// <summary>
    /// Runs DoDetect over and over on a thread of its own between Start and Stop, waiting
    /// DetectSpanInSecs seconds between two runs (zero: no wait). The thread ends when DoDetect
    /// returns false. An exception from DoDetect is dropped and the cycle goes on. Stop does not
    /// wait for a DoDetect that is running to finish. The thread of an engine that holds a
    /// TcpListener (an accept engine) is a foreground one, so a listening server keeps its
    /// process alive; every other engine runs in the background.
    /// </summary>
    public abstract class BaseCycleEngine
    {
        private readonly object locker = new object();
        private ManualResetEvent stopSignal = null;
        private int generation = 0;
        private volatile bool running = false;

        public int DetectSpanInSecs { get; set; } = 1;

        public virtual void Start()
        {
            lock (this.locker)
            {
                if (this.running)
                {
                    return;
                }
                this.running = true;
                this.generation++;
                this.stopSignal = new ManualResetEvent(false);
                int myGeneration = this.generation;
                ManualResetEvent mySignal = this.stopSignal;
                Thread thread = new Thread(() => this.Cycle(myGeneration, mySignal));
                thread.IsBackground = !this.HoldsListener();
                thread.Start();
            }
        }

        public virtual void Stop()
        {
            lock (this.locker)
            {
                if (!this.running)
                {
                    return;
                }
                this.running = false;
                this.stopSignal.Set();
            }
        }

        /// <summary>
        /// One run of the cycle. Return false to end the engine's thread.
        /// </summary>
        protected abstract bool DoDetect();

        private bool HoldsListener()
        {
            foreach (FieldInfo field in this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(TcpListener).IsAssignableFrom(field.FieldType))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsCurrent(int myGeneration)
        {
            return this.running && myGeneration == Volatile.Read(ref this.generation);
        }

        private void Cycle(int myGeneration, ManualResetEvent mySignal)
        {
            while (this.IsCurrent(myGeneration))
            {
                bool goOn = true;
                try
                {
                    goOn = this.DoDetect();
                }
                catch (Exception)
                {
                }

                if (!goOn)
                {
                    lock (this.locker)
                    {
                        if (myGeneration == this.generation)
                        {
                            this.running = false;
                        }
                    }
                    break;
                }

                int span = this.DetectSpanInSecs;
                if (span > 0 && mySignal.WaitOne(span * 1000))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The work of one AgileCycleEngine cycle. Return false to end the cycle.
    /// </summary>
    public interface IEngineActor
    {
        bool EngineAction();
    }

    /// <summary>
    /// A cycle engine whose work is an IEngineActor's EngineAction.
    /// </summary>
    public class AgileCycleEngine : BaseCycleEngine
    {
        private readonly IEngineActor actor;

        public AgileCycleEngine(IEngineActor actor)
        {
            this.actor = actor;
        }

        protected override bool DoDetect()
        {
            return this.actor.EngineAction();
        }
    }

    public interface IWorkProcesser<T>
    {
        void Process(T work);
    }

    /// <summary>
    /// Hands queued works to WorkProcesser on WorkerThreadCount background threads. Set
    /// WorkerThreadCount and WorkProcesser, call Initialize with the queue capacity, then Start.
    /// AddWork waits while the queue is full. An exception from Process is dropped.
    /// </summary>
    public class WorkerEngine<T>
    {
        private BlockingCollection<T> queue = null;
        private int maxWaitWorkCount = 0;
        private bool started = false;

        public int WorkerThreadCount { get; set; } = 1;

        public IWorkProcesser<T> WorkProcesser { get; set; }

        /// <summary>
        /// The number of works waiting in the queue.
        /// </summary>
        public int WorkCount
        {
            get
            {
                return this.queue == null ? 0 : this.queue.Count;
            }
        }

        /// <summary>
        /// The largest number of works that have been waiting in the queue at one time.
        /// </summary>
        public int MaxWaitWorkCount
        {
            get
            {
                return Volatile.Read(ref this.maxWaitWorkCount);
            }
        }

        public void Initialize(int capacity)
        {
            this.queue = capacity > 0 ? new BlockingCollection<T>(capacity) : new BlockingCollection<T>();
        }

        public void Start()
        {
            if (this.queue == null)
            {
                throw new InvalidOperationException("WorkerEngine: call Initialize before Start.");
            }
            if (this.started)
            {
                return;
            }
            this.started = true;
            int threadCount = this.WorkerThreadCount > 0 ? this.WorkerThreadCount : 1;
            for (int i = 0; i < threadCount; i++)
            {
                Thread thread = new Thread(this.Work);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void AddWork(T work)
        {
            this.queue.Add(work);
            int count = this.queue.Count;
            int max = Volatile.Read(ref this.maxWaitWorkCount);
            while (count > max)
            {
                int seen = Interlocked.CompareExchange(ref this.maxWaitWorkCount, count, max);
                if (seen == max)
                {
                    break;
                }
                max = seen;
            }
        }

        private void Work()
        {
            foreach (T work in this.queue.GetConsumingEnumerable())
            {
                try
                {
                    this.WorkProcesser.Process(work);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
