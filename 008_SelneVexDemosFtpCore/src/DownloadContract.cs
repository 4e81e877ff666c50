/*
 * Carries the name of one file as a plain data holder.
 */
namespace SelneVex.Demos.Ftp.Core
{
    public class DownloadContract
    {
        private string fileName;

        /// <summary>
        /// Leaves the name null until it is set.
        /// </summary>
        public DownloadContract()
        {
        }


        public DownloadContract(string _fileName)
        {
            fileName = _fileName;
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }


    }
}
