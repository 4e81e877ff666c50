/*
 * Groups the lifecycle events of a transfer project: start, resumed start, progress with total and
 * transferred counts, disruption with type and cause, and completion.
 */
using ESBasic;

namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// 文件传输相关的事件。
    /// </summary>
    public interface IFileTransferingEvents
    {
        event CbGeneric<ITransferingProject> FileTransStarted;
        event CbGeneric<ITransferingProject> FileResumedTransStarted;
        event CbFileSendedProgress FileTransProgress;
        event CbGeneric<ITransferingProject, FileTransDisrupttedType, string> FileTransDisruptted;
        event CbGeneric<ITransferingProject> FileTransCompleted;
    }
}
