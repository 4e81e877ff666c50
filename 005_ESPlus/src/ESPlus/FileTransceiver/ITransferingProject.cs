/*
 * Describes one transfer: its ID, name, total size, both parties and whether this side sends.
 */
namespace ESPlus.FileTransceiver
{
    public interface ITransferingProject
    {
        string ProjectID { get; }
        string ProjectName { get; }
        ulong TotalSize { get; }
        string Sender { get; }
        string Receiver { get; }
        bool IsSender { get; }
    }
}
