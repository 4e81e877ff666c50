/*
 * Receives start, completion, disruption and total/done progress callbacks.
 */
namespace SelneVex
{
    using ESBasic;

    public interface IProgressObserver
    {
        void OnStart();

        void OnComplete();

        void OnDisrupted();

        void OnProgress(ulong total, ulong done);
    }
}
