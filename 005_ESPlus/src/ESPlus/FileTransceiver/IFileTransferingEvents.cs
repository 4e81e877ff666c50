/*
 * Declares the events of a transfer's life: start, pause, resumed start, progress, disruption with
 * its reason, and completion. Progress passes a project ID and sizes, the others pass the project.
 */
using ESBasic;

namespace ESPlus.FileTransceiver
{
    public interface IFileTransferingEvents
    {
        event CbGeneric<ITransferingProject> FileTransStarted;
        event CbGeneric<ITransferingProject> FileTransPaused;
        event CbGeneric<ITransferingProject> FileResumedTransStarted;
        event CbFileSendedProgress FileTransProgress;
        event CbGeneric<ITransferingProject, FileTransDisrupttedType> FileTransDisruptted;
        event CbGeneric<ITransferingProject> FileTransCompleted;
    }
}
