using System;
using System.IO;
using System.Net;
using System.Threading;
using ESBasic;

namespace SelneVex.Boost.Helpers
{
    public enum HttpDownloaderState
    {
        Ready,
        Running,
        Stopped,
        Completed,
        Disruptted
    }

    /// <summary>
    /// Downloads one URL to a file on a background thread. The events are raised on that thread:
    /// DownloadStarted once the size is known, DownloadProgress after each block, then either
    /// DownloadCompleted or DownloadDisruptted with the reason. StopAsyn ends the download without
    /// an event.
    /// </summary>
    public class HttpDownloader
    {
        private const int BlockSize = 64 * 1024;

        private string url;
        private string fileSavePath;
        private IWebProxy proxy;
        private ulong fileSize = 0;
        private volatile HttpDownloaderState state = HttpDownloaderState.Ready;

        public event CbGeneric<HttpDownloader> DownloadStarted;
        /// <summary>
        /// The file's size, then the bytes received so far.
        /// </summary>
        public event CbGeneric<HttpDownloader, ulong, ulong> DownloadProgress;
        public event CbGeneric<HttpDownloader, string> DownloadDisruptted;
        public event CbGeneric<HttpDownloader> DownloadCompleted;

        /// <summary>
        /// proxy null: the system's proxy settings.
        /// </summary>
        public HttpDownloader(string url, string fileSavePath, IWebProxy proxy)
        {
            this.url = url;
            this.fileSavePath = fileSavePath;
            this.proxy = proxy;
        }

        public string FileSavePath
        {
            get { return this.fileSavePath; }
        }

        /// <summary>
        /// 0 until the server has answered, or when it does not say.
        /// </summary>
        public ulong FileSize
        {
            get { return this.fileSize; }
        }

        public HttpDownloaderState State
        {
            get { return this.state; }
        }

        public void StartAsyn()
        {
            if (this.state == HttpDownloaderState.Running)
            {
                return;
            }
            this.state = HttpDownloaderState.Running;
            Thread thread = new Thread(new ThreadStart(this.Download));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The download thread stops before its next block.
        /// </summary>
        public void StopAsyn()
        {
            if (this.state == HttpDownloaderState.Running)
            {
                this.state = HttpDownloaderState.Stopped;
            }
        }

        private void Download()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url);
                if (this.proxy != null)
                {
                    request.Proxy = this.proxy;
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (FileStream target = new FileStream(this.fileSavePath, FileMode.Create, FileAccess.Write))
                {
                    this.fileSize = response.ContentLength > 0 ? (ulong)response.ContentLength : 0;
                    if (this.DownloadStarted != null)
                    {
                        this.DownloadStarted(this);
                    }
                    byte[] buffer = new byte[HttpDownloader.BlockSize];
                    ulong received = 0;
                    int count;
                    while (this.state == HttpDownloaderState.Running && (count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, count);
                        received += (ulong)count;
                        if (this.DownloadProgress != null)
                        {
                            this.DownloadProgress(this, this.fileSize, received);
                        }
                    }
                }
                if (this.state != HttpDownloaderState.Running)
                {
                    return;
                }
                this.state = HttpDownloaderState.Completed;
                if (this.DownloadCompleted != null)
                {
                    this.DownloadCompleted(this);
                }
            }
            catch (Exception ee)
            {
                if (this.state != HttpDownloaderState.Running)
                {
                    return;
                }
                this.state = HttpDownloaderState.Disruptted;
                if (this.DownloadDisruptted != null)
                {
                    this.DownloadDisruptted(this, ee.Message);
                }
            }
        }
    }
}
