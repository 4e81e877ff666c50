/*
 * Forwards file-transfer notifications from one or more sources to this object's own subscribers.
 * Attach hooks the private raisers to a source's five events, and each raiser re-raises the
 * matching public event with the same arguments. A source's events reach subscribers here only
 * after Attach has been called for it. Subscribers see the events of every attached source through
 * one set of events.
 */
using System.Runtime.CompilerServices;
using ESBasic;
using ESPlus.FileTransceiver;

namespace FileTransferEvents
{
    /// <summary>
    /// Implements IFileTransferingEvents. Each event has a private raiser, attached to the sources'
    /// events, that calls subscribers only when at least one is attached; otherwise the
    /// notification is dropped.
    /// </summary>
    class FileTransferingEventsHandler : IFileTransferingEvents
    {
        /// <summary>
        /// Raises here the events of a source, so one handler reports the transfers of several.
        /// </summary>
        public void Attach(IFileTransferingEvents source)
        {
            // Attaching the same source twice adds each raiser twice, so each of its notifications
            // then reaches subscribers twice.
            source.FileTransStarted += this.RaiseFileTransStarted;
            source.FileResumedTransStarted += this.RaiseFileResumedTransStarted;
            source.FileTransProgress += this.RaiseFileTransProgress;
            source.FileTransDisruptted += this.RaiseFileTransDisruptted;
            // From here on the source's events hold references to this handler.
            source.FileTransCompleted += this.RaiseFileTransCompleted;
        }

        public event CbGeneric<ITransferingProject> FileTransStarted;

        /// <summary>
        /// NoInlining keeps each raiser as its own frame in stack traces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileTransStarted(ITransferingProject project)
        {
            if (FileTransStarted != null)
            {
                FileTransStarted(project);
            }
        }

        public event CbGeneric<ITransferingProject> FileResumedTransStarted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileResumedTransStarted(ITransferingProject project)
        {
            if (FileResumedTransStarted != null)
            {
                FileResumedTransStarted(project);
            }
        }

        public event CbFileSendedProgress FileTransProgress;

        /// <summary>
        /// Progress identifies the transfer by its project ID instead of the project; for example,
        /// totalSize 1000 with transferedSize 250 reports a quarter sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileTransProgress(string projectID, ulong totalSize, ulong transferedSize)
        {
            if (FileTransProgress != null)
            {
                FileTransProgress(projectID, totalSize, transferedSize);
            }
        }

        public event CbGeneric<ITransferingProject, FileTransDisrupttedType, string> FileTransDisruptted;

        /// <summary>
        /// The disruption type and cause text are passed to subscribers unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileTransDisruptted(ITransferingProject project, FileTransDisrupttedType disrupttedType, string cause)
        {
            if (FileTransDisruptted != null)
            {
                FileTransDisruptted(project, disrupttedType, cause);
            }
        }

        public event CbGeneric<ITransferingProject> FileTransCompleted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileTransCompleted(ITransferingProject project)
        {
            if (FileTransCompleted != null)
            {
                FileTransCompleted(project);
            }
        }
    }
}
