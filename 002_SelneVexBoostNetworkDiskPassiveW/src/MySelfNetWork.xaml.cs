/*
 * A WPF user control that browses one remote directory of a personal network disk or a group
 * share. It lets the user upload, download, delete and filter files there, and it hosts a
 * transfer-progress panel. Initialize stores the owner, outters, user and logger, gives the
 * fileTransfer panel a filter for this owner and disk, and loads the starting directory, so
 * rapidPassiveEngine and NetDiskID must be set before that call. LoadDirectory fills fileModelList
 * and currentDirPath, which the upload, download, delete, existence-check and search handlers all
 * reuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using SelneVex.Boost.BoostDataBase;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Security;
using ESBasic.ObjectManagement.Managers;
using ESBasic.Loggers;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.Rapid;
using SelneVex.Boost.NetworkDisk.Passive;
using ESPlus.Serialization;
using ESBasic.Parallels;
using SelneVex;
namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    public partial class MySelfNetWork : UserControl, IFileTransfer
    {
        /// <summary>
        /// Assigned in Initialize; until then any handler that logs would dereference null.
        /// </summary>
        private IAgileLogger logger = null;
        /// <summary>
        /// Rebuilt from scratch on each LoadDirectory call. The upload overwrite check and the
        /// search filter read it.
        /// </summary>
        public List<FileModel> fileModelList; //远程电脑上当前目录下的所有文件（夹）的列表
        public List<FileModel> searchFileList; //搜索文件结果列表

        private INDiskOutter fileDirectoryOutter = null;
        private IFileOutter fileOutter = null;
        /// <summary>
        /// Also compared with each transfer project's DestUserID in FilterTransferingProject, so
        /// only transfers aimed at this owner are picked up.
        /// </summary>
        private string ownerID = null; //这个网络硬盘所属于的用户ID（可以是群ID）。我的网盘的ownerID是"_0"
        private string currentUserID = null;
        public IRapidPassiveEngine rapidPassiveEngine;
        /// <summary>
        /// Sent with every server call to pick which disk of the owner is used. The NetDiskID
        /// setter turns null into an empty string.
        /// </summary>
        private string netDiskID = "";
        /// <summary>
        /// Once a directory has loaded, this ends with a backslash, so upload and download targets
        /// are built by plain concatenation with a file name.
        /// </summary>
        private string currentDirPath = null; //当前远程文件夹路径，为null表示根目录（这时候有三个文件夹：我的文档、我的音乐、我的视频）
        /// <summary>
        /// When false, the upload and delete handlers show a tip and stop before any server call.
        /// </summary>
        private bool ifUpLoadAndDeleteFile = true;
        private bool lockRootDirectory = false;
        internal string CurrentUserID
        {
            get { return currentUserID; }
        }

        public UIElement uIElement
        {
            get { return this.border4Viewer; }
        }

        public Common helper { get; set; }

        public bool LockRootDirectory
        {
            get { return this.lockRootDirectory; }
            set { this.lockRootDirectory = value; }
        }

        /// <summary>
        /// Common.Instance is used as the helper, so icons and suffixes come from one shared
        /// object. The scroll hook keeps the outer scroll viewer pinned to the end whenever the
        /// transfer panel asks for it.
        /// </summary>
        public MySelfNetWork()
        {
            InitializeComponent();

            this.helper = Common.Instance;           
            this.fileTransfer.ContentScrollToEnd += this.FileTransfer_ContentScrollToEnd;

            this.SizeChanged += new SizeChangedEventHandler(MySelfNetWork_SizeChanged);
        }

        /// <summary>
        /// Keeps the status text 34 pixels narrower than the control. For example, a 400-pixel-wide
        /// control gives msgTip a MaxWidth of 366.
        /// </summary>
        void MySelfNetWork_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UserControl uc = (UserControl)sender;
            this.msgTip.MaxWidth = uc.ActualWidth - 34;

        }

        private void FileTransfer_ContentScrollToEnd()
        {
            this.scrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="_ownerID">我的网盘的_ownerID是"_0",群共享的ownerID是group.GroupID</param>
        /// <param name="_fileOutter"></param>
        /// <param name="curUserID"></param>
        public void Initialize(string _ownerID, IFileOutter _fileOutter, INDiskOutter outter, string curUserID, IAgileLogger log, bool ifUpLoad = true)
        {
            ownerID = _ownerID == null ? "_0" : _ownerID; //给ownerId赋值以后，owerId后面不能改变
            currentUserID = curUserID;
            this.ifUpLoadAndDeleteFile = ifUpLoad;
            currentDirPath = null;
            fileOutter = _fileOutter;
            this.fileDirectoryOutter = outter;
            this.logger = log;
            // The filter passed here decides which transfer projects this control's panel handles.
            // It must be wired before the first load so transfers for this disk are recognised.
            this.fileTransfer.Initialize(this.fileOutter, log, this, this.FilterTransferingProject);

            this.LoadDirectory(this.netDiskID, true); //参数：总是使用当天的路径
        }

        public void BeforeDispose()
        {
            fileTransfer.BeforeDispose();
        }

        /// <summary>
        /// 获取远程目录的信息
        /// </summary>
        /// <param name="path">路径</param>
        private void LoadDirectory(string path, bool tipOnException)
        {
            if (!rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            if (ownerID == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(path))
            {
                path = currentUserID;
            }
            this.Cursor = Cursors.Wait;

            // The early returns inside this try still pass through finally, so the wait cursor is
            // always reset.
            try
            {
                fileModelList = new List<FileModel>();
                SharedDirectory sharedDirectiory = fileDirectoryOutter.GetSharedDirectory(ownerID,netDiskID, path);
                if (sharedDirectiory == null)
                {
                    SelneVexCommonHelper.ShowToolTip( "网络硬盘未开放！");
                    return;
                }
                if (!sharedDirectiory.Valid)
                {
                    SelneVexCommonHelper.ShowToolTip( sharedDirectiory.Exception);
                    return;
                }
                this.dataGrid.ItemsSource = null;  //解决一个滚动条一点就卡的问题

                string displayPath = "";
                if (sharedDirectiory.FileList.Count > 0)
                {
                    // The sort order comes from FileDetail's own comparison, and the grid shows
                    // entries in that order.
                    sharedDirectiory.FileList.Sort();
                    foreach (FileDetail fileDetail in sharedDirectiory.FileList)
                    {
                        FileModel m = this.ConverFileModel4DiskDrive(fileDetail);
                        fileModelList.Add(m);
                    }
                }

                this.currentDirPath = path;
                // For example, a path of "docs" becomes "docs\", so uploading a.txt targets
                // "docs\a.txt".
                if (this.currentDirPath != null && !currentDirPath.EndsWith("\\"))
                {
                    currentDirPath += "\\";
                }

                displayPath = IsNetworkDisk ? "网络硬盘" : "共享磁盘";
                if (this.currentDirPath != null && this.currentDirPath != sharedDirectiory.DirectoryPath)
                {
                    displayPath = displayPath + "\\" + this.currentDirPath;
                }

                this.dataGrid.ItemsSource = this.fileModelList;
            }
            catch (Exception err)
            {
                if (tipOnException)
                {
                    SelneVexCommonHelper.ShowToolTip( err.Message);
                }
                logger.Log(err, "MySelfNetWork.UpLoad_Click", ErrorLevel.Standard);
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        //判断指定的文件（夹）是否存在
        private bool FileIsExist(string fileName)
        {
            // This asks the server again instead of trusting fileModelList, so a file removed
            // since the last refresh is caught before downloading. A null result from the server
            // counts as not found.
            SharedDirectory sharedDirectiory = fileDirectoryOutter.GetSharedDirectory(ownerID, netDiskID,currentDirPath);
            bool haveFile = false;
            if (sharedDirectiory == null)
            {
                return false;
            }
            if (sharedDirectiory.FileList.Count > 0)
            {
                sharedDirectiory.FileList.Sort();
                foreach (FileDetail fileDetail in sharedDirectiory.FileList)
                {

                    // The name comparison is exact and case-sensitive, and it stops at the first
                    // match.
                    if (fileDetail.Name == fileName)
                    {
                        haveFile = true;
                        break;
                    }

                }
            }
            return haveFile;
        }

        //使用newDisk时，一定要设置NetDiskID
        public string NetDiskID
        {
            get { return this.netDiskID; }
            set { this.netDiskID = (value == null ? "" : value); }
        }

        /// <summary>
        /// /判断是否是网盘盘符
        /// </summary>
        private bool IsNetworkDisk //判断是否是网盘盘符
        {
            // Only the personal disk uses the owner ID "_0"; group shares pass their group ID, so
            // this is false for them.
            get { return ownerID == "_0"; }
        }

        /// <summary>
        /// 将CachFileDetail对象转换成FileModel对象
        /// </summary>
        /// <param name="fileDetail"></param>
        /// <returns></returns>
        internal FileModel ConverFileModel4DiskDrive(FileDetail fileDetail)
        {
            FileModel fileModel = new FileModel();
            string suffix = this.helper.GetFileSuffix(fileDetail.Name);

            fileModel.FileImg = this.helper.GetFileImg(suffix);

            string shortFileName = fileDetail.Name;

            fileModel.FileName = shortFileName;
            fileModel.FileSize = PublicHelper.GetSizeString((ulong)fileDetail.Size);
            fileModel.FileSizeInt = (int)(fileDetail.Size);
            fileModel.SendTime = fileDetail.CreateTime.ToString("yyyy-MM-dd");
            fileModel.Tag = new FileOrDirectoryTag(fileDetail.Name, 0, DateTime.Now, true);

            fileModel.RealSendTime = fileDetail.CreateTime;

            return fileModel;
        }

        /// <summary>
        /// Parses the project's comment into NDiskParameters. A comment that does not parse is
        /// rejected, and otherwise both the owner and the disk ID must match this view.
        /// </summary>
        private bool FilterTransferingProject(ESPlus.FileTransceiver.ITransferingProject pro2)
        {
            ESPlus.FileTransceiver.TransferingProject pro = (ESPlus.FileTransceiver.TransferingProject)pro2;
            NDiskParameters parameter = Comment4NDisk.Parse(pro.Comment);
            if (parameter == null)
            {
                return false;
            }
            return this.ownerID == pro.DestUserID && parameter.NetDiskID == this.netDiskID;
        }

        public event CbGeneric<string> UploadCompleted;

        /// <summary>
        /// The order is: connection, permission, file picker, in-progress transfer, overwrite
        /// prompt, free space, connection again, then the upload call. Any exception along the way
        /// is logged and shown.
        /// </summary>
        private void UpLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!rapidPassiveEngine.Connected)
                {
                    SelneVexCommonHelper.ShowToolTip("您已掉线！");
                    return;
                }
                if (!this.ifUpLoadAndDeleteFile)
                {
                    SelneVexCommonHelper.ShowToolTip("管理员才能上传文件");
                    return;
                }
                string fullFileName = FileHelper.GetFileToOpen(string.Format("请选择要上传的文件"));
                if (fullFileName == null)
                {
                    return;
                }
                string shortFileName = FileHelper.GetFileNameNoPath(fullFileName);
                // Stops if a transfer with the same short name is already in the transfer panel,
                // which avoids two transfers fighting over one name.
                if (IsExistSameFile(shortFileName))
                {
                    return;
                }
                // Only file entries are compared, so a folder with the same name does not trigger
                // the overwrite prompt. Each matching entry asks once, and answering No cancels
                // the upload.
                foreach (var item in this.fileModelList)
                {
                    if (item.Tag.IsFile)
                    {
                        if (item.FileName.ToLower() == shortFileName.ToLower())   //为了判断严谨统一转化为小写进行判断
                        {
                            MessageBoxWindow tipWindow = new MessageBoxWindow("系统提示", string.Format("{0}已经存在，确定要覆盖它吗？", shortFileName), ButtonEnum.YesNo);
                            tipWindow.ShowDialog();
                            if (!tipWindow.DialogResult.Value) //DialogResult.Value == false ,就是用户没点确定。当DialogResult.Value == null ,就观察不到执行的效果
                            {
                                return;
                            }
                        }
                    }
                }

                // Free space is checked only for the personal disk. For example, a total of 10 GB
                // with 9 GB used leaves 1 GB, so a 2 GB file is refused with a tip showing both
                // sizes.
                if (this.IsNetworkDisk)  //判断是否是网盘盘符
                {
                    ulong fileSize = FileHelper.GetFileSize(fullFileName);
                    NetworkDiskState sizeResult = fileDirectoryOutter.GetNetworkDiskState(netDiskID);
                    ulong testSize = sizeResult.TotalSize - sizeResult.SizeUsed;
                    if (testSize < fileSize)
                    {
                        SelneVexCommonHelper.ShowToolTip( string.Format("网络硬盘剩余空间为{0}，无法上传大小为{1}的文件！", PublicHelper.GetSizeString(testSize), PublicHelper.GetSizeString(fileSize)));
                        return;
                    }
                }
                // The connection is checked again because the file picker and the prompts above
                // may have kept the user waiting since the first check.
                if (!rapidPassiveEngine.Connected)
                {
                    SelneVexCommonHelper.ShowToolTip( "您已掉线！");
                    return;
                }
                // The remote target is the current directory plus the short local file name, which
                // relies on currentDirPath ending with a backslash.
                fileDirectoryOutter.Upload(ownerID, netDiskID, fullFileName, currentDirPath + shortFileName);
            }
            catch (Exception err)
            {
                logger.Log(err, "MySelfNetWork.UpLoad_Click", ErrorLevel.Standard);
                SelneVexCommonHelper.ShowToolTip(err.Message);
            }
        }

        /// <summary>
        /// Matches by short file name only, whatever the directory, and tells the user what that
        /// transfer is currently doing.
        /// </summary>
        private bool IsExistSameFile(string fileName)
        {
            var fileBox = this.fileTransfer.OrayFileBoxes.Find(x => x.filename == fileName);
            if (fileBox != null)
            {
                SelneVexCommonHelper.ShowToolTip( fileBox.filename + "正在" + fileBox.FileTransferState);
                return true;
            }
            return false;
        }

        public void FileTransferState(string msg)
        {
            this.msgTip.Text = msg;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            this.RefreshFiles();
        }

        /// <summary>
        /// Reloads the current directory. If the current path is still null, LoadDirectory falls
        /// back to the user's root.
        /// </summary>
        public void RefreshFiles()
        {
            this.LoadDirectory(currentDirPath, true);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            IList selList = dataGrid.SelectedItems;
            List<FileModel> selItems = new List<FileModel>();
            foreach (FileModel fileModel in selList)
            {
                selItems.Add(fileModel);
            }
        }

        /// <summary>
        /// Checks run in this order: a selected item, no transfer in progress for that name, and a
        /// confirmation that names the entry as a file or a folder. The item then goes into the
        /// file list or the folder list of the Delete call, depending on Tag.IsFile.
        /// </summary>
        private void Delete(FileModel file)
        {
            if (file == null)
            {
                SelneVexCommonHelper.ShowToolTip("请选择要删除的文件！");
                return;
            }
            if (IsExistSameFile(file.FileName))
            {
                return;
            }
            bool ifDelete = SelneVexCommonHelper.ShowTip(string.Format("您确定要删除{0} {1} 吗？", file.Tag.IsFile ? "文件" : "文件夹", file.FileName));
            if (!ifDelete)
            {
                return;
            }
            List<string> fileList = new List<string>();
            List<string> dirList = new List<string>();
            if (file.Tag.IsFile)
            {
                fileList.Add(file.FileName);
            }
            else
            {
                dirList.Add(file.FileName);
            }
            if (!rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            try
            {
                OperationResult deleteResult = fileDirectoryOutter.Delete(ownerID, netDiskID, currentDirPath, fileList, dirList);
                if (!deleteResult.Succeed)
                {
                    SelneVexCommonHelper.ShowToolTip( deleteResult.ErrorMessage);
                }
                // The directory is reloaded from the server afterward, so the grid reflects what
                // the server now holds.
                string msg = file.FileName + "已删除...";
                this.FileTransferState(msg);
                LoadDirectory(currentDirPath, true);            
            }
            catch (Exception err)
            {
                logger.Log(err, "MySelfNetWork.Delete", ErrorLevel.Standard);
                SelneVexCommonHelper.ShowToolTip( err.Message);
            }

        }

        /// <summary>
        /// 下载文件，有可能是文件夹
        /// </summary>
        /// <param name="file"></param>
        private void DownLoad(FileModel file)
        {
            if (file == null)
            {
                SelneVexCommonHelper.ShowToolTip( "请选择要下载的文件！");
                return;
            }
            if (!FileIsExist(file.FileName))
            {
                SelneVexCommonHelper.ShowToolTip( "文件状态已改变，请手动刷新网盘");
                return;
            }
            if (IsExistSameFile(file.FileName))
            {
                return;
            }

            string tip = "下载文件！请选择保存路径";
            string fileOrDirName = file.FileName;

            bool isFile = file.Tag.IsFile;
            if (!isFile)
            {
                tip = "下载文件夹！请选择保存路径";
            }
            string savePath = FileHelper.GetPathToSave(tip, fileOrDirName, null);

            if (savePath == null)
            {
                return;
            }
            if (File.Exists(savePath) || Directory.Exists(savePath))
            {
                MessageBoxWindow tipWindow = new MessageBoxWindow("系统提示", string.Format("{0}已经存在，确定要覆盖它吗？", FileHelper.GetFileNameNoPath(savePath)), ButtonEnum.YesNo);
                tipWindow.ShowDialog();
                if (!tipWindow.DialogResult.Value) //DialogResult.Value == false ,就是用户没点确定。当DialogResult.Value == null ,就观察不到执行的效果
                {
                    return;
                }
            }

            if (!rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip( "您已掉线！");
                return;
            }
            try
            {
                // The download runs on a background task so the UI stays responsive. The
                // surrounding catch only covers starting the task. The result is checked inside
                // the task, and a failure goes to the log rather than to the user.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // The isFile flag tells the server whether to send a single file or a whole
                    // folder.
                    OperationResult result = fileDirectoryOutter.Download(ownerID, netDiskID, currentDirPath + fileOrDirName, savePath, isFile);

                    if (!result.Succeed)
                    {
                        logger.LogWithTime(result.ErrorMessage);
                    }
                });
            }
            catch (Exception err)
            {
                logger.Log(err, "MySelfNetWork.DownLoad", ErrorLevel.Standard);
                SelneVexCommonHelper.ShowToolTip( err.Message);
            }
        }

        //传输列表显示时，文件列表只占一行，否则占两行
        private void Border_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Parent != null) //要先判断this.Parent是否为null,否则this.Parent报错
            {
                int rowSpan = 2;
                if ((bool)e.NewValue)
                {
                    rowSpan = 1;

                }
                this.dataGridParent.SetValue(Grid.RowSpanProperty, rowSpan);
            }

        }

        //为search添加搜索功能
        private void SearchUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            string key = this.search.Text.Trim();

            if (!string.IsNullOrEmpty(key))           //如果文本框为空，显示全部文件，否则按关键字筛选
            {
                this.searchFileList = new List<FileModel>();
                foreach (FileModel Item in this.fileModelList ?? new List<FileModel>())
                {
                    if (Item.FileName.Contains(key))
                    {
                        searchFileList.Add(Item);
                    }
                }
                this.dataGrid.ItemsSource = searchFileList;
            }
            else
            {
                this.dataGrid.ItemsSource = this.fileModelList;
            }
        }

        //下载
        private void Download_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Button btn = (Button)sender;
            if (!rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            FileModel fi = (FileModel)btn.DataContext;
            this.DownLoad(fi);
        }

        private void dataGridParent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            fileTransfer.AutoSizeChanged();
        }
        /// <summary>
        /// Calls the handler directly with null arguments, which works because the handler reads
        /// only search.Text.
        /// </summary>
        private void ClearTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.search.Clear();
            this.SearchUser_TextChanged(null, null);
        }
        /// <summary>
        /// Permission and connection are checked before Delete, which then asks for confirmation.
        /// </summary>
        private void Delete_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!this.ifUpLoadAndDeleteFile)
            {
                SelneVexCommonHelper.ShowToolTip("管理员才能删除文件");
                return;
            }
            if (!rapidPassiveEngine.Connected)
            {
                SelneVexCommonHelper.ShowToolTip("您已掉线！");
                return;
            }
            Button btn = (Button)sender;
            FileModel fi = (FileModel)btn.DataContext;
            this.Delete(fi);
        }

    }
}
