/*
 * Holds a per-package byte size and a sending interval in milliseconds.
 */
namespace ESPlus.FileTransceiver
{
    public class SendingFileParas
    {
        public int SendingSpanInMSecs { get; set; }

        public int FilePackageSize { get; set; }
    }
}
