/*
 * Source side of progress: each stage's event passes the source itself, and ProgressState, Total
 * and Done expose the current values.
 */
namespace SelneVex
{
    using System;

    public interface IProgressObserverable
    {
        event Action<IProgressObserverable> Started;

        event Action<IProgressObserverable> Completed;

        event Action<IProgressObserverable> Disrupted;

        event Action<IProgressObserverable, ulong, ulong> Progressed;

        ProgressState ProgressState { get; }

        ulong Total { get; }

        ulong Done { get; }
    }
}
