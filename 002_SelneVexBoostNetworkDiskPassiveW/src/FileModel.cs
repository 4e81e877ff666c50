using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using SelneVex.Boost.NetworkDisk;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// One row of a file list. The Open and Download button visibilities are switched after a
    /// download finishes, so they tell the bound grid when they change.
    /// </summary>
    public class FileModel : INotifyPropertyChanged
    {
        private Visibility openBtnVisib;
        private Visibility downloadBtnVisib;

        public event PropertyChangedEventHandler PropertyChanged;

        public ImageSource FileImg { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The size as shown, for example "1.5 MB".
        /// </summary>
        public string FileSize { get; set; }

        public int FileSizeInt { get; set; }

        /// <summary>
        /// The date as shown; RealSendTime keeps the full time.
        /// </summary>
        public string SendTime { get; set; }

        public DateTime RealSendTime { get; set; }

        public FileOrDirectoryTag Tag { get; set; }

        /// <summary>
        /// Where the file is: an http URL to download from, or the local path it was saved to.
        /// </summary>
        public string FileUrl { get; set; }

        public string MsgID { get; set; }

        public string SendPerson { get; set; }

        public Visibility OpenBtnVisib
        {
            get { return this.openBtnVisib; }
            set
            {
                this.openBtnVisib = value;
                this.OnPropertyChanged("OpenBtnVisib");
            }
        }

        public Visibility DownloadBtnVisib
        {
            get { return this.downloadBtnVisib; }
            set
            {
                this.downloadBtnVisib = value;
                this.OnPropertyChanged("DownloadBtnVisib");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
