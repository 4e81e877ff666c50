/*
 * Two views of progress: an observer receives start, complete, disrupt and total-versus-done
 * calls, while an observable raises matching events passing itself and exposes its state and
 * UInt64 counters.
 */
using System;
using ESBasic;

namespace SelneVex
{
    public interface IProgressObserver
    {
        void OnStart();
        void OnComplete();
        void OnDisrupted();
        void OnProgress(UInt64 total, UInt64 done);
    }
    public interface IProgressObserverable
    {
        event Action<IProgressObserverable> Started;
        event Action<IProgressObserverable> Completed;
        event Action<IProgressObserverable> Disrupted;
        event Action<IProgressObserverable, UInt64, UInt64> Progressed;

        ProgressState ProgressState { get; }
        UInt64 Total { get; }
        UInt64 Done { get; }
    }
}
