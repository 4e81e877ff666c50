/*
 * Labels package kinds: file data, next folder file, new subfolder, finish.
 */
namespace ESPlus.FileTransceiver
{
    public enum PackageType
    {
        FileTransferingPackage = 0,
        FoldTransferingNextFile = 1,
        NewChildFolder = 2,
        Finished = 3,
    }
}
