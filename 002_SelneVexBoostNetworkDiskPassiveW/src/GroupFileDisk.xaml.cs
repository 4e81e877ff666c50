namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using ESPlus.Application.FileTransfering.Passive;
    using ESPlus.FileTransceiver;
    using ESPlus.Rapid;
    using ESBasic.Helpers;
    using ESBasic.Loggers;
    using System.Windows.Controls;
    using System.Windows.Input;
    using TalkBase;

    /// <summary>
    /// GroupFileDisk.xaml 的交互逻辑
    /// </summary>
    public partial class GroupFileDisk : UserControl, IFileTransfer
    {
        /// <summary>
        /// 文件资料列表
        /// </summary>
        public System.Collections.Generic.List<FileModel> fileModelList;

        public System.Collections.Generic.List<FileModel> searchFileList;

        private IAgileLogger logger;

        private IFileOutter fileOutter;

        public IRapidPassiveEngine rapidPassiveEngine;

        private List<ChatMessageRecord> chatMessageRecords;

        private string currentID;

        /// <summary>
        /// 群ID
        /// </summary>
        private string chatID;

        /// <summary>
        /// 文件下载完成事件
        /// msgID
        /// savePath
        /// fileSize
        /// </summary>
        public event Action<string, string, ulong> FileDownloadCompleted;

        /// <summary>
        /// 上传完成
        /// </summary>
        public event ESBasic.CbGeneric<string> UploadCompleted;      

        /// <summary>
        /// Gets the u I element.
        /// </summary>
        /// <value>The u I element.</value>
        public UIElement uIElement
        {
            get
            {
                return border4Viewer;
            }
        }

        /// <summary>
        /// Gets or sets the helper.
        /// </summary>
        /// <value>The helper.</value>
        public Common helper { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupFileDisk" /> class.
        /// </summary>
        public GroupFileDisk()
        {
            this.InitializeComponent();
            this.helper = Common.Instance;
            this.fileTransfer.ContentScrollToEnd += new System.Action(this.FileTransfer_ContentScrollToEnd);
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.GroupFileDisk_SizeChanged);
        }

        /// <summary>
        /// GroupFileDisk_SizeChanged
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs" /> instance containing the event data.</param>
        private void GroupFileDisk_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            UserControl userControl = (UserControl)sender;
            // Keeps the status text inside the control's width, leaving 34 units of margin.
            // Together with TextTrimming, a long message ends in an ellipsis instead of widening
            // the layout.
            this.msgTip.MaxWidth = userControl.ActualWidth - 34;
        } 

        /// <summary>
        /// FileTransfer_ContentScrollToEnd
        /// </summary>
        private void FileTransfer_ContentScrollToEnd()
        {
            this.scrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize(string currentID, string chatID, IFileOutter _fileOutter, INDiskOutter outter, IAgileLogger log
            , List<ChatMessageRecord> chatMessages)
        {
            this.currentID = currentID;
            this.chatID = chatID;
            this.fileOutter = _fileOutter;
            this.logger = log;
            this.chatMessageRecords = chatMessages;
            // The filter restricts the viewer to transfers for this user and this group.
            this.fileTransfer.Initialize(null, log, this, new ESBasic.Func<ITransferingProject, bool>(this.FilterTransferingProject));
            this.LoadDirectory();
        }

        /// <summary>
        /// FileDownloadComplete
        /// </summary>
        /// <param name="msgID">The msg ID.</param>
        /// <param name="savePath">The save path.</param>
        /// <param name="fileSize">Size of the file.</param>
        internal void FileDownloadComplete(string msgID, string savePath, ulong fileSize)
        {
            // Marks the row as local so its Open button shows instead of Download. FileUrl becomes
            // the saved path, which Open checks with File.Exists. The event is raised even when no
            // row has a matching msgID.
            var fileModel = this.fileModelList.Find(x => x.MsgID == msgID);
            if (fileModel != null)
            {
                fileModel.OpenBtnVisib = Visibility.Visible;
                fileModel.DownloadBtnVisib = Visibility.Collapsed;
                fileModel.FileUrl = savePath;
            }
            if (this.FileDownloadCompleted != null)
            {
                this.FileDownloadCompleted(msgID, savePath, fileSize);   
            }
        }

        /// <summary>
        /// BeforeDispose
        /// </summary>
        public void BeforeDispose()
        {
            this.fileTransfer.BeforeDispose();
        }

        /// <summary>
        /// 加载目录
        /// </summary>
        private void LoadDirectory()
        {
            // When offline, the method returns before fileModelList is built. In that case
            // fileModelList keeps its previous value, which is null on the first load; a search
            // then shows an empty list.
            if (!this.rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            this.Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // Rebuilds the list from chatMessageRecords on every call, so a refresh shows only
                // what those records hold. Any change made to a row by a download is lost unless
                // the record reflects it.
                this.fileModelList = new System.Collections.Generic.List<FileModel>();
                foreach (var record in this.chatMessageRecords)
                {
                    FileModel fileModel1 = this.ConverFileModel4DiskDrive(record);
                    this.fileModelList.Add(fileModel1);
                }
                this.dataGrid.ItemsSource = this.fileModelList;
            }
            catch (System.Exception ee)
            {
                SelneVexCommonHelper.ShowToolTip(ee.Message);
                logger.Log(ee, "GroupFileDisk.LoadDirectory", ErrorLevel.Standard);
            }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <param name="record">The @record.</param>
        /// <returns>FileModel.</returns>
        internal FileModel ConverFileModel4DiskDrive(ChatMessageRecord record)
        {
            FileModel fileModel = new FileModel();
            var fileType = this.helper.GetFileSuffix(record.ContentString);
            fileModel.FileImg = this.helper.GetFileImg(fileType);
            string fileName = record.ContentString;
            fileModel.FileName = fileName;
            fileModel.FileSize = ESBasic.Helpers.PublicHelper.GetSizeString((ulong)record.SourceFileSize);
            // The size is cast to int, so a file larger than int.MaxValue bytes gets a wrong
            // FileSizeInt, while the displayed FileSize string uses the full ulong.
            fileModel.FileSizeInt = (int)record.SourceFileSize;
            // Shows only the day, for example "2019-03-07". The full timestamp is kept in
            // RealSendTime.
            fileModel.SendTime = record.OccureTime.ToString("yyyy-MM-dd");
            fileModel.Tag = new FileOrDirectoryTag(record.ContentString, 0, DateTime.Now, true);
            fileModel.RealSendTime = record.OccureTime;
            fileModel.FileUrl = record.SourceFileUrl;
            fileModel.MsgID = record.GUID;
            var isHttpOk = this.helper.IsHttpUrl(record.SourceFileUrl);
            // A file whose URL is HTTP can only be downloaded. Any other URL is treated as a local
            // path and can only be opened, so exactly one of the two buttons is visible per row.
            fileModel.OpenBtnVisib = !isHttpOk ? Visibility.Visible : Visibility.Collapsed;
            fileModel.DownloadBtnVisib = isHttpOk ? Visibility.Visible : Visibility.Collapsed;
            fileModel.SendPerson = this.helper.GetUserName(record.SpeakerID);
            return fileModel;
        }

        /// <summary>
        /// FilterTransferingProject
        /// </summary>
        /// <param name="project">The project.</param>
        /// <returns><c>true</c> if the project belongs to this group's disk, <c>false</c> otherwise.</returns>
        private bool FilterTransferingProject(ITransferingProject project)
        {
            // Used by fileTransfer to keep only transfers that belong to this panel. The project
            // must be addressed to the current user and its comment must parse to NDiskParameters
            // whose NetDiskID is this group's chatID. A comment that does not parse excludes the
            // project.
            var pro2 = (TransferingProject)project;
            NDiskParameters parameters = Comment4NDisk.Parse(pro2.Comment);
            if (parameters == null)
            {
                return false;
            }
            return this.currentID == pro2.DestUserID && parameters.NetDiskID == this.chatID;
        }

        /// <summary>
        /// 是否存在名称相同的文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>是否存在</returns>
        private bool IsExistSameFile(string fileName)
        {
            // A transfer already listed in the viewer with the same file name blocks a new
            // download. The user is told its current state instead.
            var res = this.fileTransfer.OrayFileBoxes.Find(x => x.filename == fileName);
            if (res != null)
            {
                SelneVexCommonHelper.ShowToolTip(res.filename + "正在" + res.FileTransferState);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 文件传输状态
        /// </summary>
        /// <param name="msg"></param>
        public void FileTransferState(string msg)
        {
            UiSafeInvoker.ActionOnUI(new Action(() =>
            {
                this.msgTip.Text = msg;
            }));
        }

        /// <summary>
        /// Handles the Click event of the Refresh control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.RefreshFiles();
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public void RefreshFiles()
        {
            this.LoadDirectory();
        }

        private void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Collections.IList selectedItems = this.dataGrid.SelectedItems;
            System.Collections.Generic.List<FileModel> list = new System.Collections.Generic.List<FileModel>();
            foreach (FileModel fileModel in selectedItems)
            {
                list.Add(fileModel);
            }
        }

        /// <summary>
        /// Downs the load.
        /// </summary>
        /// <param name="file">The file.</param>
        private void DownLoad(FileModel file)
        {
            if (file == null)
            {
                SelneVexCommonHelper.ShowToolTip("请选择要下载的文件！");
                return;
            }
            if (IsExistSameFile(file.FileName))
            {
                return;
            }
            string tip = "下载文件！请选择保存路径";
            string fileName = file.FileName;
            var tag = file.Tag;
            if (tag.IsFile)
            {
                tip = "下载文件夹！请选择保存路径";
            }
            // A null savePath means the user cancelled the save dialog, so nothing is started.
            string savePath = FileHelper.GetPathToSave(tip, fileName, null);
            if (savePath == null)
            {
                return;
            }
            // Prompts before replacing an existing file or folder at the chosen path. Answering No
            // leaves both the path and the transfer list unchanged.
            if (File.Exists(savePath) || Directory.Exists(savePath))
            {
                var box = new MessageBoxWindow("系统提示", string.Format("{0}已经存在，确定要覆盖它吗？", FileHelper.GetFileNameNoPath(savePath)), ButtonEnum.YesNo);
                box.ShowDialog();
                if (!box.DialogResult.Value)
                {
                    return;
                }
            }
            // The connection is checked again after the dialogs, because it may have dropped while
            // the user was choosing a path.
            if (!this.rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            try
            {
                fileTransfer.AddFileTransItem(file, savePath);
            }
            catch (System.Exception ee)
            {
                logger.Log(ee, "GroupFileDisk.DownLoad", ErrorLevel.Standard);
                SelneVexCommonHelper.ShowToolTip(ee.Message);
            }
        }

        /// <summary>
        /// Handles the IsVisibleChanged event of the Border control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private void Border_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Row 1 is the grid area and row 2 holds the transfer viewer. While the viewer is
            // visible the grid spans one row; when it is hidden the grid spans two rows and takes
            // over the viewer's space. Nothing is done until the control has a parent.
            if (this.Parent != null)
            {
                int rowSpan = 2;
                if ((bool) e.NewValue)
                {
                    rowSpan = 1;
                }
                this.dataGridParent.SetValue(Grid.RowSpanProperty, rowSpan);
            }
        }

        /// <summary>
        /// Handles the TextChanged event of the SearchUser control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.TextChangedEventArgs" /> instance containing the event data.</param>
        private void SearchUser_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The filter is case-sensitive and matches a substring of FileName. Each change builds
            // a new list, and an empty or whitespace-only key restores the full list.
            string searchKey = this.search.Text.Trim();
            if (!string.IsNullOrEmpty(searchKey) && this.fileModelList != null)
            {
                this.searchFileList = new System.Collections.Generic.List<FileModel>();
                foreach (var fileModel in fileModelList)
                {
                    if (!fileModel.FileName.Contains(searchKey))
                    {
                        continue;
                    }
                    this.searchFileList.Add(fileModel);
                }
                this.dataGrid.ItemsSource = this.searchFileList;
            }
            else
            {
                this.dataGrid.ItemsSource = this.fileModelList;
            }
        }

        /// <summary>
        /// Handles the PreviewMouseDown event of the Download control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data.</param>
        private void Download_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Button btn = (Button)sender;
            // Downloading needs a live connection, so the check is made before any dialog is
            // shown.
            if (!this.rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            var fileModel = (FileModel)btn.DataContext;
            this.DownLoad(fileModel);
        }

        /// <summary>
        /// Handles the PreviewMouseDown event of the Open control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data.</param>
        private void Open_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Button btn = (Button)sender;
            var fileModel = (FileModel)btn.DataContext;
            // The downloaded file may have been removed since it was saved. Opening shows its
            // containing folder, not the file itself.
            if (!File.Exists(fileModel.FileUrl))
            {
                SelneVexCommonHelper.ShowToolTip(fileModel.FileName + " 已被清理");
                return;
            }
            this.helper.OpenFileOrUrl(FileHelper.GetFileDirectory(fileModel.FileUrl));
        }

        /// <summary>
        /// Handles the SizeChanged event of the dataGridParent control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs" /> instance containing the event data.</param>
        private void dataGridParent_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Lets the transfer viewer resize itself whenever the grid area changes size, which
            // includes when the row span switches.
            this.fileTransfer.AutoSizeChanged();
        }

        /// <summary>
        /// Handles the PreviewMouseDown event of the ClearTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data.</param>
        private void ClearTextBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.search.Clear();
            // Clear already raises TextChanged. This direct call passes null arguments, which the
            // handler never reads.
            this.SearchUser_TextChanged(null, null);
        }
    }
}
