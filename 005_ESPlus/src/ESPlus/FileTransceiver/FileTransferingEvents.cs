/*
 * Declares callback signatures for transfer progress, completion and disruption, each keyed by
 * project ID.
 */
namespace ESPlus.FileTransceiver
{
    public delegate void CbFileSendedProgress(string projectID, ulong total, ulong transfered);

    public delegate void CbFileTransCompleted(string projectID);

    public delegate void CbFileTransDisruptted(string projectID, FileTransDisrupttedType disrupttedType, string cause);
}
