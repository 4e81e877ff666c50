/*
 * Records the state and latest counts of a tracked task and relays each change to subscribers.
 * Callers report through OnStart, OnProgress, OnComplete and OnDisrupted. Each first updates
 * ProgressState and then raises the matching event with this instance, so handlers read the new
 * state.
 */
using System;
using ESBasic.Threading;

namespace SelneVex
{
    public class ProgressObserverable : IProgressObserverable, IProgressObserver
    {
        public event Action<IProgressObserverable> Started;
        public event Action<IProgressObserverable> Completed;
        public event Action<IProgressObserverable> Disrupted;
        public event Action<IProgressObserverable, ulong, ulong> Progressed;

        /// <summary>
        /// Only the On methods below change this; it holds the enum's default value until one of
        /// them runs.
        /// </summary>
        public ProgressState ProgressState { get; private set; }

        public ulong Total { get; private set; }
        public ulong Done { get; private set; }

        public string ID { get; set; }

        public object Tag { get; set; }

        public void OnStart()
        {
            this.ProgressState = ProgressState.Progressing;
            // Each event is checked for null because raising an event with no subscribers would
            // throw a NullReferenceException.
            if (null != this.Started)
            {
                this.Started(this);
            }
        }

        public void OnComplete()
        {
            this.ProgressState = ProgressState.Completed;
            if (null != this.Completed)
            {
                this.Completed(this);
            }
        }

        public void OnDisrupted()
        {
            this.ProgressState = ProgressState.Disrupted;
            if (null != this.Disrupted)
            {
                this.Disrupted(this);
            }
        }

        public void OnProgress(ulong total, ulong done)
        {
            // A progress report also marks the task as progressing, even without an earlier
            // OnStart; Total and Done are stored as given, with no check that done stays within
            // total.
            this.ProgressState = ProgressState.Progressing;
            this.Total = total;
            this.Done = done;
            if (null != this.Progressed)
            {
                this.Progressed(this, total, done);
            }
        }
    }
}
