/*
 * Holds a relative file path and its length in bytes.
 */
namespace ESPlus.FileTransceiver
{
    public class FoldTransferingNextFileInfo
    {
        public string RelativeFilePath { get; set; }

        public ulong FileLength { get; set; }
    }
}
