/*
 * Shows the contents of one owner's shared disk or network disk in a list and lets the user browse
 * it, upload, download and delete entries. Initialize stores the owner, the INDiskOutter service
 * and the logger, then loads the root. Every later action calls that service with ownerID,
 * netDiskID and currentDirPath, and most of them then reload through LoadDirectory. LoadDirectory
 * rebuilds fileViewModel.FileModels from the fetched SharedDirectory and rebinds the list box. It
 * keeps currentDirPath ending in a backslash so that other methods can build remote paths by plain
 * concatenation. ObservableObject is the collection type behind that list and adds search, ranged
 * add and in-place sorting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;

using ESPlus.Rapid;
using ESPlus.Application.ETMP.Passive;
using ESPlus.Application.FileTransfering.Passive;

using SelneVex.Boost.DataStructure;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.Helpers;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// NDiskBrowser.xaml 的交互逻辑
    /// </summary>
    public partial class NDiskBrowser : UserControl
    {           
        /// <summary>
        /// Maps a file extension without its dot, such as "pdf", to an icon.
        /// ConverFileModel4DiskDrive invokes it directly, so a handler must be attached before
        /// Initialize loads the first directory.
        /// </summary>
        public event ESBasic.Func<string, ImageSource> GetFileTypeImg;

        /// <summary>
        /// Cleared by Initialize so that a newly opened disk starts with no pending cut or copy.
        /// </summary>
        private CutOrCopyAction cutOrCopyAction = null;


        ESPlus.Rapid.IRapidPassiveEngine passiveEngine;
        internal ESPlus.Rapid.IRapidPassiveEngine PassiveEngine
        {
            set
            {
                this.passiveEngine = value;
            }
        }      
        public FileViewModel fileViewModel;

      
        
        int spaceWidth = 0;
        bool isLableEditing = false;
        
        /// <summary>
        /// Set only when the root is loaded: true when the service reports a null DirectoryPath for
        /// the root.
        /// </summary>
        bool ownerSharedAllDisk = false;//用户共享了整个磁盘
        bool initialized = false;
        public bool Initialized
        {
            get
            {
                return this.initialized;
            }
        }       
         

        private INDiskOutter fileDirectoryOutter;
        private IFileOutter fileOutter;

        private string ownerID;
        private string currentUserID;
        /// <summary>
        /// Null means the root. Otherwise it always ends with a backslash, so "docs\" + "a.txt"
        /// gives "docs\a.txt", and null + "a.txt" gives "a.txt".
        /// </summary>
        private string currentDirPath;
        IAgileLogger logger;
                
        public NDiskBrowser()
        {
            this.InitializeComponent();

            this.fileViewModel = new FileViewModel();
            this.fileTransfer.ContentScrollToEnd += new Action(FileTransfer_ContentScrollToEnd);
        }

        void FileTransfer_ContentScrollToEnd()
        {
            this.scrollViewer.ScrollToEnd();           
        }   

        public event CbGeneric<string> UploadCompleted;

        /// <summary>
        /// A null owner is stored as "_0", which IsNetworkDisk reads as the network disk rather
        /// than another user's shared disk. NetDiskID must already be set, since the first load
        /// passes it to the service. initialized becomes true even when that load failed, because
        /// LoadDirectory only shows a tooltip.
        /// </summary>
        public void Initialize(string _ownerID, IFileOutter _fileOutter,INDiskOutter outter, string curUserID,IAgileLogger log)
        {
            this.ownerID = _ownerID ?? "_0";
            this.currentUserID = curUserID;
            this.currentDirPath = null;
            this.cutOrCopyAction = null;

            this.fileOutter = _fileOutter;
            this.fileDirectoryOutter = outter;

            this.logger = log;           
            this.LoadDirectory(null,true);
            this.initialized = true;
        }

        bool lockRootDirectory = false;
        public bool LockRootDirectory
        {
            get
            {
                return this.lockRootDirectory;
            }
            set
            {
                this.lockRootDirectory = value;
                
            }
        }      

        /// <summary>
        /// Fetches the directory at path (null for the root) and rebuilds the list. When
        /// tipOnException is false, exceptions are swallowed without any message. The wait cursor
        /// is restored in finally, so it is also reset on the early returns.
        /// </summary>
        private void LoadDirectory(string path, bool tipOnException)
        {
            this.Cursor = Cursors.Wait;
            try
            {                
                // The collection is replaced before the fetch, so a null or invalid directory
                // leaves the view model empty.
                this.fileViewModel.FileModels = new ObservableObject<FileModel>();
                SharedDirectory dir = this.fileDirectoryOutter.GetSharedDirectory(this.ownerID,this.netDiskID, path);
              
                // A null result means the owner has not opened the disk. An invalid result carries
                // its own error text in Exception.
                if (dir == null)
                {
                    SelneVexCommonHelper.ShowToolTip("网络硬盘未开放！");
                    return;
                }

                if (!dir.Valid)
                {
                    SelneVexCommonHelper.ShowToolTip(dir.Exception);
                    return;
                }

                if (path == null)
                {
                    this.ownerSharedAllDisk = dir.DirectoryPath == null;
                }
                // The list box is detached before the items are added and reattached at the end,
                // so it binds to the new collection.
                this.listBox.ItemsSource = null;
                if (dir.FileList.Count > 0)
                {
                    dir.FileList.Sort();
                    foreach (FileDetail detail in dir.FileList)
                    {
                        FileModel model = ConverFileModel4DiskDrive(detail);
                        this.fileViewModel.FileModels.Add(model);
                    }
                }


                this.currentDirPath = path;
                // Appending the separator here lets UpLoad_Click and DownLoad join currentDirPath
                // and a name without inserting one.
                if (this.currentDirPath != null && !this.currentDirPath.EndsWith(@"\"))
                {
                    this.currentDirPath += @"\";
                }
                string title = this.IsNetworkDisk ? "网络硬盘" : "共享磁盘";
                if (this.currentDirPath != null && this.currentDirPath != dir.DirectoryPath)
                {
                    title += @"\" + this.currentDirPath;
                }                
                this.DataContext = this.fileViewModel;
                this.listBox.ItemsSource = fileViewModel.FileModels;
            }
            catch (Exception ee)
            {
                if (tipOnException)
                {
                    SelneVexCommonHelper.ShowToolTip(ee.Message);
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        string netDiskID = "";
        public string NetDiskID
        {
            set
            {
                // Null is stored as an empty string, so the value passed to the service is never
                // null.
                this.netDiskID = value ?? "";
            }
            get
            {
                return netDiskID;
            }
        }

        /// <summary>
        /// 是否网络空间
        /// </summary>
        private bool IsNetworkDisk
        {
            get
            {
                return this.ownerID == "_0";
            }
        }         

        /// <summary>
        /// Builds one list row from a FileDetail. It takes the icon from the extension and gives
        /// the size both as a readable string and as a number. The creation time is shown as
        /// "yyyy-MM-dd", and the raw DateTime is kept in RealSendTime.
        /// </summary>
        internal FileModel ConverFileModel4DiskDrive(FileDetail fileDetail)
        {
            FileModel model = new FileModel();  
           
            string suffix = GetFileSuffix(fileDetail.Name);            
            model.FileImg = this.GetFileTypeImg(suffix);

            string sendName = fileDetail.Name;
            model.FileName = sendName;

            model.FileSize = PublicHelper.GetSizeString((ulong)fileDetail.Size);
            model.FileSizeInt = (int)fileDetail.Size;
            model.SendTime = fileDetail.CreateTime.ToString("yyyy-MM-dd");
            model.Tag = new FileOrDirectoryTag(fileDetail.Name,0,DateTime.Now,true);
            model.RealSendTime = fileDetail.CreateTime;
            
            return model;
        }

        /// <summary>
        /// For example, "report.PDF" gives ".PDF" and then "PDF". A name without an extension gives
        /// an empty string.
        /// </summary>
        internal string GetFileSuffix(string realPath)
        {
            string suffix = System.IO.Path.GetExtension(realPath) ?? "";
            string trueSuffix = suffix.Replace(".", "");
            return trueSuffix;
        }

        /// <summary>
        /// Unlike ConverFileModel4DiskDrive, this returns null when no handler is attached.
        /// </summary>
        internal ImageSource GetFileImg(string suffix)
        {
            ImageSource img = null;
            if (this.GetFileTypeImg != null)
            {
                img = this.GetFileTypeImg(suffix);
            }
            return img;
        }  
             

        #region Button_Slide      

        /// <summary>
        /// Asks for a local file and confirms before overwriting an entry with the same name. On
        /// the network disk it also checks free space, then uploads into the current directory. Any
        /// exception ends as a tooltip.
        /// </summary>
        private void UpLoad_Click(object sender, RoutedEventArgs e)
        {
                   
            try
            {               
                string path = FileHelper.GetFileToOpen("请选择要上传的文件");
                if (path == null)
                {
                    return;
                }
                string fileName = FileHelper.GetFileNameNoPath(path);
                // The comparison ignores case, so "A.txt" matches "a.txt". Declining the prompt
                // cancels the whole upload.
                foreach (FileModel model in this.fileViewModel.FileModels)
                {
                    if (model.Tag.IsFile && model.FileName.ToLower() == fileName.ToLower())
                    {
                        MessageBoxWindow win = new MessageBoxWindow("系统提示", string.Format("{0}已经存在，确定要覆盖它吗？", fileName), ButtonEnum.YesNo);
                        win.ShowDialog();
                        if (!win.DialogResult.Value)
                        {
                            return;
                        }
                    }
                }
                // Only the network disk has a quota here. For example, a total of 100 MB with 90
                // MB used leaves 10 MB, so a 12 MB file is refused before any transfer starts.
                if (this.IsNetworkDisk)
                {
                    ulong fileLen = FileHelper.GetFileSize(path);
                    NetworkDiskState state = this.fileDirectoryOutter.GetNetworkDiskState(this.netDiskID);
                    ulong left = state.TotalSize - state.SizeUsed;
                    if (left < fileLen)
                    {
                        SelneVexCommonHelper.ShowToolTip(string.Format("网络硬盘剩余空间为{0}，无法上传大小为{1}的文件！", PublicHelper.GetSizeString(left), PublicHelper.GetSizeString(fileLen)));
                        return;
                    }
                }                
                // The remote path is currentDirPath plus the local file name. The list is not
                // reloaded here.
                this.fileDirectoryOutter.Upload(this.ownerID, this.netDiskID, path, this.currentDirPath + fileName);               

            }
            catch (Exception ee)
            {
                SelneVexCommonHelper.ShowToolTip(ee.Message);
            }
        }

        /// <summary>
        /// When the transfer panel becomes visible, the border and title bar shrink to one column
        /// to make room for it. When it is hidden, they span both columns again.
        /// </summary>
        private void scrollViewer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            int columnSpan = 2;
            if ((bool)e.NewValue)
            {
                columnSpan = 1;
            }
            this.border.SetValue(Grid.ColumnSpanProperty, columnSpan);
            this.TitleBargrid.SetValue(Grid.ColumnSpanProperty, columnSpan);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            this.RefreshFiles();           
        }

        internal void RefreshFiles()
        {
            this.LoadDirectory(this.currentDirPath, true);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            FileModel model = (FileModel)this.listBox.SelectedItem;
            this.Delete(model);
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            FileModel model = (FileModel)this.listBox.SelectedItem;
            this.DownLoad(model);
        }

        /// <summary>
        /// Deletes one selected entry after confirmation. The service takes separate name lists for
        /// files and folders, so exactly one of the two lists holds the name. The directory is
        /// reloaded whether or not the delete succeeded.
        /// </summary>
        private void Delete(FileModel file)
        {
            if (file == null)
            {
                SelneVexCommonHelper.ShowToolTip("请选择要删除的文件！");
                return;
            }
            if (!WindowsHelper.ShowQuery(string.Format("您确定要删除{0} {1} 吗？", file.Tag.IsFile ? "文件" : "文件夹", file.FileName)))
            {
                return;
            }
            List<string> fileNames = new List<string>();
            List<string> directoryNames = new List<string>();
            if (file.Tag.IsFile)
            {
                fileNames.Add(file.FileName);
            }
            else
            {
                directoryNames.Add(file.FileName);
            }
            OperationResult result = this.fileDirectoryOutter.Delete(this.ownerID,this.netDiskID, this.currentDirPath, fileNames, directoryNames);
            if (!result.Succeed)
            {
                SelneVexCommonHelper.ShowToolTip(result.ErrorMessage);
            }
            this.LoadDirectory(this.currentDirPath, true);
        }

        /// <summary>
        /// Asks where to save and confirms before overwriting an existing local file or folder of
        /// that name, then downloads. The IsFile flag tells the service whether the remote path is
        /// a file or a folder. The list is reloaded only after a failure.
        /// </summary>
        private void DownLoad(FileModel file)
        {
            if (file == null)
            {
                SelneVexCommonHelper.ShowToolTip("请选择要下载的文件！");
                return;
            }
            string text = "下载文件！请选择保存路径";
            string fileName = file.FileName;
            bool fileIsSelected = file.Tag.IsFile;
            if (!fileIsSelected)
            {
                text = "下载文件夹！请选择保存路径";
            }
            string fullPath = FileHelper.GetPathToSave(text, fileName, null);
            if (fullPath == null)
            {
                return;
            }
            if (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                MessageBoxWindow win = new MessageBoxWindow("系统提示", string.Format("{0}已经存在，确定要覆盖它吗？", FileHelper.GetFileNameNoPath(fullPath)), ButtonEnum.YesNo);
                win.ShowDialog();
                if (!win.DialogResult.Value)
                {
                    return;
                } 
            }          
            OperationResult result = this.fileDirectoryOutter.Download(ownerID, netDiskID, this.currentDirPath + fileName, fullPath, fileIsSelected);
            if (!result.Succeed)
            {
                SelneVexCommonHelper.ShowToolTip(result.ErrorMessage);
                this.LoadDirectory(this.currentDirPath, true);
            }
        }
        #endregion

        /// <summary>
        /// Context menu items carry their row's FileModel as DataContext, so they act on the row
        /// that was clicked rather than on the list box selection.
        /// </summary>
        private void DelItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            FileModel model = (FileModel)item.DataContext;
            this.Delete(model);
        }

        private void DownloadItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            FileModel model = (FileModel)item.DataContext;
            this.DownLoad(model);
        }       
    }

    /// <summary>
    /// An ObservableCollection with search helpers and sorting. T is limited to classes, so Find
    /// returns null when nothing matches.
    /// </summary>
    public class ObservableObject<T> : ObservableCollection<T> where T : class
    {
        public ObservableObject()
        {
        }
        public ObservableObject(List<T> list)
            : base(list)
        {
        }

        public ObservableObject(IEnumerable<T> collection)
            : base(collection)
        {
        }

        public bool Contains(Predicate<T> match)
        {

            foreach (T t in this.Items)
            {
                if (match(t))
                {
                    return true;
                }
            }
            return false;
        }

        public T Find(Predicate<T> match)
        {
            foreach (T t in this.Items)
            {
                if (match(t))
                {
                    return t;
                }
            }
            return default(T);
        }

        public ObservableCollection<T> FindAll(Predicate<T> match)
        {
            ObservableCollection<T> list = new ObservableCollection<T>();
            foreach (T t in this.Items)
            {
                if (match(t))
                {
                    list.Add(t);
                }
            }
            return list;
        }

        /// <summary>
        /// Adds to the underlying Items list directly, so no CollectionChanged event is raised and
        /// a bound list box is not told about the new items.
        /// </summary>
        public void AddRange(IEnumerable<T> collection)
        {
            foreach (T t in collection)
            {
                base.Items.Add(t);
            }
        }

        /// <summary>
        /// Inserts before the first element that compares greater than or equal to the new one,
        /// which keeps an ascending list sorted. For example, inserting 3 into [1, 3, 5] puts it at
        /// index 1, ahead of the existing 3, while inserting 7 matches nothing and is appended. It
        /// goes through InsertItem and Add, so change notifications are raised.
        /// </summary>
        public void InsertObjectBySort(T entityObject, Comparison<T> comparison)
        {
            if (base.Count == 0)
            {
                base.Add(entityObject);
                return;
            }

            bool inserted = false;
            for (int index = 0; index < base.Count; ++index)
            {
                if (comparison(base[index], entityObject) >= 0)
                {
                    base.InsertItem(index, entityObject);
                    inserted = true;
                    break;
                }
            }
            if (!inserted)
            {
                base.Add(entityObject);
            }
        }

        /// <summary>
        /// Reorders Items in place without raising CollectionChanged. An empty list passes endIndex
        /// -1, so nothing happens.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            ObservableObject<T>.QuickSort(base.Items, 0, base.Items.Count - 1, comparison);
        }

        /// <summary>
        /// Partitions around a hole. The first element is the pivot, and its slot is the hole. The
        /// right scan moves the first element not greater than the pivot into the hole. The left
        /// scan then moves the first greater element into the hole left on the right. This repeats
        /// until the two positions meet, and the pivot is dropped there. For example, [3,1,4,2]
        /// with pivot 3: 2 fills index 0, 1 is skipped, 4 moves to index 3, and the scans meet at
        /// index 2, giving [2,1,3,4]. Both sides are then sorted recursively. Elements equal to the
        /// pivot end up on its left.
        /// </summary>
        public static void QuickSort(IList<T> _array, int startIndex, int endIndex,Comparison<T> comparison)
        {
            if (startIndex < endIndex)
            {
                T vot = _array[startIndex];
                int pivotPos = startIndex;
                int rightPos = endIndex;
                while (pivotPos < rightPos)
                {
                    while (pivotPos < rightPos)
                    {
                        if (comparison(_array[rightPos], vot) <= 0)
                        {
                            _array[pivotPos] = _array[rightPos];
                            pivotPos++;
                            break;
                        }
                        else
                        {
                            rightPos--;
                        }
                    }
                    while (pivotPos < rightPos)
                    {
                        if (comparison(_array[pivotPos], vot) > 0)
                        {
                            _array[rightPos] = _array[pivotPos];
                            rightPos--;
                            break;
                        }
                        else
                        {
                            pivotPos++;
                        }
                    }
                }
                _array[pivotPos] = vot;
                ObservableObject<T>.QuickSort(_array, startIndex, pivotPos - 1, comparison);
                ObservableObject<T>.QuickSort(_array, pivotPos + 1, endIndex, comparison);
            }
        }
    }
}
