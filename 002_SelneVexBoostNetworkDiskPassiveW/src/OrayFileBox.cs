/*
 * Models and paints one file-transfer entry as a 296×98 card that its owning FileTransfer control
 * draws through Draw. A card is built either from a TransferingProject, then set up with
 * Initialize, or from a FileModel, then set up with Initialize4HttpDownloader, which starts an
 * HttpDownloader whose events drive the same progress and state methods. Progress, speed text, tip
 * text and the cancel label's color live in fields, and each change asks the parent to repaint.
 * Draw records the cancel label's rectangle, which OnMouseMove and OnMouseDown hit-test to switch
 * the cursor and to cancel through the FileCanceled and FileDownloadCancle events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using SelneVex.Boost.Data;
using ESBasic.ObjectManagement.Managers;
using ESInterface;
using ESBasic;
using ESBasic.Helpers;
using buguniverse.Utility;
using ESPlus.FileTransceiver;
using SelneVex.Boost.Helpers;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// One card per transfer; parent is the FileTransfer control that paints it and receives its
    /// repaint requests.
    /// </summary>
    class OrayFileBox
    {
        private Rect rect;
        public Rect AllSize { get; set; }
        public string fileSizeStr = "";
        private int offsetY;
        /// <summary>
        /// Progress percentage (0–100) set by SetProgress; Draw scales it by 2.94, so 100 fills the
        /// 294-pixel inner width.
        /// </summary>
        private int scrollBarExternalWidth = 0;
        public string filename;
        public string FileType;
        /// <summary>
        /// Truncated file name, cached by the first Draw; later changes to filename are not
        /// re-measured.
        /// </summary>
        private string newfileNmae = string.Empty;
        private Pen pen;
        public FileTransfer parent;
        public ImageSource fileTypeImage = null;
        private int offsetX = 10;
        private Point fileSizePoint;
        private Point fileSizeBackGroundPoint;
        /// <summary>
        /// Hit area of the cancel label, recomputed on every Draw, so mouse handlers test against
        /// the last painted position and size.
        /// </summary>
        public Rect bt_CancelRrectangle;
        /// <summary>
        /// Thickness of the separator line that doubles as the progress bar: 2 while running,
        /// disrupted or paused, 1 after completion or cancellation.
        /// </summary>
        private int splitHeight = 1;
        private SolidColorBrush outMost = new SolidColorBrush(Color.FromRgb(237, 237, 237));
        SolidColorBrush splitBrush = new SolidColorBrush(Color.FromRgb(78, 197, 32));
        SolidColorBrush externalBrush = new SolidColorBrush(Colors.White);
        public SolidColorBrush btaColor;
        public string speed = string.Empty;
        private string skinLabel_Tip = "";
        public string skinLabel_cancel = "";
        /// <summary>
        /// Right-aligned state label; the project constructor switches it to the upload label when
        /// the project is the sender.
        /// </summary>
        private string fileTransferState = "下载中";//上传中
        internal string FileTransferState
        {
            get { return fileTransferState; }
        }
        public static SolidColorBrush GrayBrush = new SolidColorBrush(Colors.Gray);
        public static SolidColorBrush BlackBrush = new SolidColorBrush(Colors.Black);

        public static Brush SkyBlueBrush = new SolidColorBrush(Colors.SkyBlue);
       
        private HttpDownloader downloader = null;

        private ImageSource Head = null;
        private string msgID = string.Empty;
        private int height = 96;
        private bool isTransfering = false;
        public static System.Drawing.FontFamily DefaultFont = new System.Drawing.FontFamily("微软雅黑");
        public static System.Drawing.Font FontA = new System.Drawing.Font(DefaultFont, 13, System.Drawing.FontStyle.Regular);
        public static System.Drawing.Font FontB = new System.Drawing.Font(DefaultFont, 12, System.Drawing.FontStyle.Regular);
        public static Size ZeroSize = new Size(0, 0);
        private DateTime lastSetTime = DateTime.Now;
        private DateTime lastDisplaySpeedTime = DateTime.Now;

        /// <summary>
        /// Byte count at the last speed sample; SetProgress subtracts it from the new count to get
        /// the bytes moved since then.
        /// </summary>
        private ulong lastTransmittedPreSecond = 0;
        private ulong lastSpeed = 0;
        /// <summary>
        /// True until SetProgress takes its first sample, which only sets the baseline and shows no
        /// speed.
        /// </summary>
        private bool firstSecond = true;
        private ulong totalSize = 1;//总大小
        private ulong lastTransmitted = 0;
        public event Action<string> FileCanceled;
        public event Action<OrayFileBox, string, bool, string> FileReceived;
        public event Action<string> FileRejected;
        public event Action<string, string, ulong> FileDownloadCompleted;
        public event Action<string> FileDownloadCancle;
        public event CbGeneric<ITransferingProject, OrayFileBox> ConvertToOfflineFile;
        private FileModel fileModel;

        /// <summary>
        /// Project-based card; Initialize must follow and relies on the project stored here.
        /// </summary>
        public OrayFileBox(TransferingProject project, FileTransfer file)
        {
            this.msgID = project.ProjectID;
            this.transferingProject = project;
            this.parent = file;
            btaColor = new SolidColorBrush(Color.FromRgb(58, 144, 230));
            if (project.IsSender)
            {
                this.fileTransferState = "上传中";
            }
        }

        /// <summary>
        /// Download-based card; transferingProject stays null here, so Initialize4HttpDownloader is
        /// the matching setup call.
        /// </summary>
        public OrayFileBox(FileModel fileModel, FileTransfer file)
        {
            this.msgID = fileModel.MsgID;
            this.parent = file;
            this.fileModel = fileModel;
            btaColor = new SolidColorBrush(Color.FromRgb(58, 144, 230));
        }

        /// <summary>
        /// Copies the name and formatted total size from the project and switches the card to its
        /// running look.
        /// </summary>
        public void Initialize( System.Windows.Media.ImageSource fileType)
        {
            this.filename = this.transferingProject.ProjectName;
            this.fileSizeStr = PublicHelper.GetSizeString(this.transferingProject.TotalSize);
            this.fileTypeImage = fileType;
            Transmit_Running();
        }

        /// <summary>
        /// Makes the parent's parent element visible on the UI thread, applies the running look,
        /// then creates the downloader and subscribes to all four events before StartAsyn so none
        /// are missed. The size text starts as the model's string and is replaced with the
        /// downloader's size once the download starts.
        /// </summary>
        public void Initialize4HttpDownloader(System.Windows.Media.ImageSource fileType, string savePath)
        {
            this.filename = this.fileModel.FileName;
            this.fileSizeStr =this.fileModel.FileSize;
            this.fileTypeImage = fileType;
            UiSafeInvoker.ActionOnUI(() => {//从非UI线程到UI线程的调用
                if (this.parent.parent.uIElement.Visibility == Visibility.Collapsed)
                {
                    this.parent.parent.uIElement.Visibility = Visibility.Visible;//显示文件传输界面
                }
            });
            this.Transmit_Running();
            this.downloader = new HttpDownloader(fileModel.FileUrl, savePath, null);
            this.downloader.DownloadStarted += Downloader_DownloadStarted;
            this.downloader.DownloadProgress += Downloader_DownloadProgress;
            this.downloader.DownloadDisruptted += Downloader_DownloadDisruptted;
            this.downloader.DownloadCompleted += Downloader_DownloadCompleted;
            this.downloader.StartAsyn();
        }

        public string MsgID
        {
            get { return msgID; }
        }

        public int Height
        {
            get { return height; }
        }

        internal int OffsetY
        {
            get { return offsetY; }
        }

        /// <summary>
        /// Position within the parent's drawing surface; Draw reads both values on its next pass.
        /// </summary>
        public void SetOffsetY(int offsetY, int currentX)
        {
            this.offsetY = offsetY;
            this.offsetX = currentX;
        }

        public bool IsTransfering
        {
            set { isTransfering = value; }
            get { return isTransfering; }
        }

        /// <summary>
        /// The repaint goes through UiSafeInvoker because this may run on a non-UI thread.
        /// </summary>
        private void SetScrollBarExternalWidth(int scrollValue)
        {
            this.scrollBarExternalWidth = scrollValue;
            UiSafeInvoker.ActionOnUI(() =>
            {
                parent.InvalidateVisual();
            });
        }
        private TransferingProject transferingProject;
        public TransferingProject TransferingProject
        {
            get { return transferingProject; }
        }
        /// <summary>
        /// Stores the totals, then samples speed and progress only when more than half a second has
        /// passed since the last displayed speed. The first qualifying call only records the
        /// baseline byte count and shows no speed.
        /// </summary>
        internal void SetProgress(ulong total, ulong transmitted)
        {
            totalSize = total;
            lastTransmitted = transmitted;
            skinLabel_Tip = "";
            DateTime now = DateTime.Now;
            TimeSpan ts = now - lastDisplaySpeedTime;
            if (ts.TotalSeconds > .5)
            {
                if (!firstSecond)
                {
                    if (lastSpeed == 0)
                    {
                        lastSpeed = (ulong)((transmitted - lastTransmittedPreSecond) / ts.TotalSeconds);
                    }
                    // Bytes moved over elapsed seconds: going from 3,000,000 to 5,000,000 bytes in
                    // 1 s gives 2,000,000 B/s, which is above 1,048,576, so it is shown with one
                    // decimal.
                    ulong speed = (ulong)((transmitted - lastTransmittedPreSecond) / ts.TotalSeconds);
                    lastSpeed = speed;
                    byte scale = 0;
                    if (speed > 1048576)
                    {
                        scale = 1;//1希望保留一位小数
                    }
                    this.speed = PublicHelper.GetSizeString(speed, scale) + "/s";
                    lastDisplaySpeedTime = now;
                }
                lastTransmittedPreSecond = transmitted;
                if (firstSecond)
                {
                    firstSecond = false;
                }
                lastSetTime = DateTime.Now;
                // Percentage of total, truncated: 50 of 200 bytes gives 25, which Draw turns into
                // a 73.5-pixel bar.
                int scrollValue = (int)(((float)transmitted) * 100 / total);
                SetScrollBarExternalWidth(scrollValue);
            }
        }

        /// <summary>
        /// Paints the card at (offsetX, offsetY): gray frame, white body, icon, name, size, state
        /// label, cancel label, progress bar, tip and speed. Right-column text ends at x+285
        /// because its measured width is subtracted from that edge.
        /// </summary>
        public void Draw(System.Windows.Media.DrawingContext g)
        {
            this.rect = new Rect(new Point(offsetX, offsetY), OrayFileBox.ZeroSize);
            fileSizePoint = new Point(rect.X, rect.Y);
            fileSizeBackGroundPoint = new Point(rect.X, rect.Y);
            g.DrawRectangle(outMost, pen, new Rect(rect.X, rect.Y, 296, 98));

            g.DrawRectangle(externalBrush, pen, new Rect(rect.X + 1, rect.Y + 1, 294, 96));
            g.DrawRectangle(new SolidColorBrush(Color.FromRgb(211, 211, 211)), pen, new Rect(rect.X + 1, rect.Y + 65, 294, splitHeight));
            g.DrawImage(fileTypeImage, new Rect(rect.X + 13, rect.Y + 7, 42, 50));
            if (string.IsNullOrEmpty(newfileNmae))
            {
                newfileNmae = LimitText(this.filename, FontA, 210);
            }
            g.DrawString(newfileNmae, 13, BlackBrush, new Point(rect.X + 60, rect.Y + 12));

            float txtWidth = (float)GetStringSize(fileTransferState, FontB).Width;
            g.DrawString(fileSizeStr, 12, GrayBrush, new Point(rect.X + 60, rect.Y + 36));
            g.DrawString(fileTransferState, 12, SkyBlueBrush, new Point(rect.X - txtWidth + 285, rect.Y + 36));
            Size btSize = GetStringSize(skinLabel_cancel, FontB);
            Point btPoint = new Point(rect.X - btSize.Width + 285, rect.Y + 74);
            g.DrawString(skinLabel_cancel, 12, btaColor, btPoint);

            // Progress overlay drawn over the split line at y+65.
            g.DrawRectangle(splitBrush, pen, new Rect(rect.X + 1, rect.Y + 65, scrollBarExternalWidth * 2.94f, splitHeight));

            // Saved after measuring so mouse handlers match the label's current text; an empty
            // label gives a zero-width area.
            bt_CancelRrectangle = new Rect(btPoint.X, btPoint.Y, btSize.Width, btSize.Height);
            g.DrawString(skinLabel_Tip, 13, GrayBrush, new Point(rect.X + 14, rect.Y + 74));
            g.DrawString(speed, 12, SkyBlueBrush, new Point(rect.X + 16, btPoint.Y));

            double height = 98;
            double y = rect.Y;
            double width = 346;
            // The overall bounds extend 50 pixels left of the card, giving a 346-wide area.
            double x = rect.X - 50;

            AllSize = new Rect(x, y, width, height);
        }

        public void Transmit_Running()
        {
            splitHeight = 2;
            this.skinLabel_cancel = "取消";
            this.skinLabel_Tip = "";
            btaColor = new SolidColorBrush(Color.FromRgb(58, 144, 230));
            this.parent.InvalidateVisual();
        }

        public void Transmit_Disruptted(string reason)
        {
            splitHeight = 2;
            this.ShowTips(reason);
        }

        public void Transmit_Paused(string reason)
        {
            splitHeight = 2;
            this.ShowTips(reason);
        }

        /// <summary>
        /// Clearing the cancel label leaves nothing to draw there and shrinks its hit area to zero
        /// width on the next Draw.
        /// </summary>
        public void Transmit_Completed()
        {
            splitHeight = 1;
            scrollBarExternalWidth = 0;//清空进度条
            this.speed = "";
            this.skinLabel_cancel = "";
            btaColor = new SolidColorBrush(Color.FromRgb(58, 144, 230));
            this.parent.InvalidateVisual();
        }

        public void Transmit_Canelled()
        {
            splitHeight = 1;
            scrollBarExternalWidth = 0;
            this.ShowTips("文件传输取消");
        }

        /// <summary>
        /// Tips are truncated to 210 pixels and replace the speed text.
        /// </summary>
        private void ShowTips(string msg)
        {
            msg = LimitText(msg, FontA, 210);
            this.skinLabel_Tip = msg;
            this.speed = "";
            this.parent.InvalidateVisual();
        }

        public void DrawImage(System.Windows.Media.DrawingContext e, System.Windows.Media.ImageSource bitmap, Point point, Size destSize)
        {
            Rect rect = new Rect(point, destSize);
            e.DrawImage(bitmap, rect);
        }
        /// <summary>
        /// btaCount and btaLeaveCount remember whether the pointer was last over the cancel label,
        /// so the cursor, color and repaint change only when the pointer crosses the label's edge,
        /// not on every move.
        /// </summary>
        public void OnMouseMove(Point p)
        {
            if (bt_CancelRrectangle.Contains(p))
            {
                if (this.btaLeaveCount != 1)
                {
                    parent.Cursor = Cursors.Hand;
                    btaColor = BlackBrush;
                    parent.InvalidateVisual();
                }
                btaCount = 1;
                btaLeaveCount = 1;
            }
            else
            {
                if (btaCount == 1)
                {
                    parent.Cursor = Cursors.Arrow;
                    btaColor = new SolidColorBrush(Color.FromRgb(58, 144, 230));
                    parent.InvalidateVisual();
                }
                btaCount = 0;
                btaLeaveCount = 0;
            }
        }

        public void OnMouseDown(Point p)
        {
            if (bt_CancelRrectangle.Contains(p))
            {
                skinLabel_Cancel_Click();
            }
        }

        /// <summary>
        /// Stops a running download, then raises FileDownloadCancle with the model's ID and
        /// FileCanceled with the project's ID; any exception is shown in a modal dialog instead of
        /// propagating.
        /// </summary>
        private void skinLabel_Cancel_Click()
        {
            try
            {
                this.speed = "";
                if (this.downloader != null && this.downloader.State == HttpDownloaderState.Running)
                {
                    this.downloader.StopAsyn();
                }
                if (this.FileDownloadCancle != null)
                {
                    this.FileDownloadCancle(this.fileModel.MsgID);
                }
                if (this.FileCanceled != null)
                {
                    this.FileCanceled(this.transferingProject.ProjectID);
                }
            }
            catch (Exception ex)
            {
                SelneVexCommonHelper.ShowToolTip(ex.Message);
            }
        }
        public int btaCount;
        public int btaLeaveCount;

        #region
        /// <summary>
        /// Raises FileDownloadCompleted; when the owning view is a GroupFileDisk, marks the
        /// matching FileModel as downloaded and points its FileUrl at the saved local path. The
        /// completed look is then applied on the UI thread.
        /// </summary>
        private void Downloader_DownloadCompleted(HttpDownloader downloader)
        {
            if (this.FileDownloadCompleted != null)
            {
                this.FileDownloadCompleted(this.fileModel.MsgID, downloader.FileSavePath, downloader.FileSize);
            }
            GroupFileDisk groupFileDisk = this.parent.parent as GroupFileDisk;
            if (groupFileDisk != null)//群文件界面下载文件结束存储文件路径
            {
                List<FileModel> list = groupFileDisk.fileModelList;
                FileModel result = list.Find(x => x.MsgID == this.fileModel.MsgID);
                if (result != null)
                {
                    result.OpenBtnVisib = Visibility.Visible;//文件下载完毕后设置显示打开选项
                    result.DownloadBtnVisib = Visibility.Collapsed;//下载完成后隐藏下载选项
                    result.FileUrl = downloader.FileSavePath;
                }
            }
            UiSafeInvoker.ActionOnUI(Transmit_Completed);
        }

        private void Downloader_DownloadDisruptted(HttpDownloader downloader, string reason)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has shown the
            // reason.
            Application.Current.Dispatcher.Invoke(new Action<string>(this.Transmit_Disruptted), reason);
        }

        private void Downloader_DownloadProgress(HttpDownloader downloader, ulong fileSize, ulong totalDownloadBytes)
        {
            this.SetProgress(fileSize, totalDownloadBytes);
        }

        private void Downloader_DownloadStarted(HttpDownloader downloader)
        {
            this.fileSizeStr = PublicHelper.GetSizeString(downloader.FileSize);
        }

        public void OnLostFocus()
        {
        }
        #endregion

        #region 限制文本长度
        /// <summary>
        /// Returns s unchanged if it measures under AllWidth; otherwise appends characters one by
        /// one until the prefix reaches that width, then drops its last two characters and appends
        /// "...". Widths come from GetStringSize, so the font's own size is ignored.
        /// </summary>
        internal string LimitText(string s, System.Drawing.Font font, int AllWidth)
        {
            Size size = GetStringSize(s, font);
            string return_str = string.Empty;
            if (size.Width >= AllWidth)
            {
                char[] arr = s.ToCharArray();
                for (int i = 0; i < arr.Length - 1; i++)
                {
                    return_str += arr[i].ToString();
                    if (GetStringSize(return_str, font).Width >= AllWidth)
                    {
                        return_str = return_str.Substring(0, Math.Max(0, return_str.Length - 2));
                        return_str += "...";
                        return return_str;
                    }
                }
                return return_str;
            }
            else
                return s;
        }
        #endregion

        #region  获取字符串长度
        /// <summary>
        /// Measures with the font's family name at a fixed size of 12 and invariant culture; the
        /// width includes trailing spaces.
        /// </summary>
        internal Size GetStringSize(string str, System.Drawing.Font f)
        {
            FormattedText ft = new FormattedText(str, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight, new Typeface(f.FontFamily.Name), 12, System.Windows.Media.Brushes.Black);
            return new Size(ft.WidthIncludingTrailingWhitespace, ft.Height);
        }

        public void OnMouseleave()
        {
            parent.Cursor = Cursors.Arrow;
        }
        #endregion
    }
}
