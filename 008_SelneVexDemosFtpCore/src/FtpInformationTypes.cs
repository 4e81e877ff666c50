/*
 * Integer codes for listing all file names or downloading a file.
 */
namespace SelneVex.Demos.Ftp.Core
{
    public static class FtpInformationTypes
    {
        
        public const int GetAllFileNames=0;
        public const int DownloadFile = 1;


    }
}
