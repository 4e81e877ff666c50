using ESPlus.Core;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// Message types of file transfer: the offer, the answer, the file data, the cancels from either
    /// side and the notice that one file of a project has arrived.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 50, so the room covers 50 to 56. Client and server build the rooms from this class,
    /// so both ends agree on the numbers. Every message of this room is one-way (no request of
    /// the client waits for an answer here), so PushKeyList stays empty and the client's receive
    /// queue hands them all to the file room's MessageHandler.
    /// </summary>
    public class FileMessageTypeRoom : BaseMessageTypeRoom
    {
        public FileMessageTypeRoom()
        {
            this.StartKey = 50;
        }

        public int BeginSendFile { get; set; } = 1;
        public int RejectOrAcceptFile { get; set; } = 2;
        public int FilePackageData { get; set; } = 3;
        public int CancelFileSending { get; set; } = 4;
        public int CancelFileReceiving { get; set; } = 5;
        public int SingleFileRevFinishedNotify { get; set; } = 6;
    }
}
