/*
 * A WPF control that shows active file transfers as custom-drawn OrayFileBox items and keeps them
 * in step with transfer events from an IFileOutter. Initialize stores the outter, logger, parent
 * and optional filter, then subscribes the handlers; BeforeDispose unsubscribes them. Each handler
 * passes its work to UiSafeInvoker.ActionOnUI, applies the filter, then adds, updates or removes a
 * box in orayFileBoxes and reports a status line through parent.FileTransferState. AutoSizeChanged
 * lays the boxes out in wrapped rows and sets the control height, OnRender draws them, and the
 * mouse overrides hit-test each box's AllSize rectangle. The parent's uIElement is made visible
 * when a transfer box is added and collapsed once the list empties.
 */
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using SelneVex.Boost.NetworkDisk.ClientBridge;
using SelneVex.Boost.NetworkDisk.Passive.WPF;
using SelneVex.Boost.NetWorkDisk;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.FileTransceiver;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ESPlus.Rapid;
using SelneVex.Boost.NetworkDisk.Passive.WPF.Native;
using ESBasic.Loggers;
using SelneVex.MSide;
using ESPlus.Application.FileTransfering;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF {
    /// <summary>
    /// FileTransfer.xaml 的交互逻辑
    /// </summary>
    public partial class FileTransfer : UserControl {
        /// <summary>
        /// Source of the transfer events and the target of cancel requests; when null, no handlers
        /// are attached and cancelling only removes the box.
        /// </summary>
        private IFileOutter fileOutter;
        internal IFileTransfer parent;

        /// <summary>
        /// Returns the same list instance the control lays out and draws, not a copy, so changes
        /// made through it affect the display directly.
        /// </summary>
        internal List<OrayFileBox> OrayFileBoxes {
            get { return orayFileBoxes; }
        }

        public event CbGeneric<String, bool> FileResumedTransStarted;

        /// <summary>
        /// List order is display order: layout, drawing and hit-testing all walk it from index 0,
        /// and new boxes are appended at the end.
        /// </summary>
        private List<OrayFileBox> orayFileBoxes = new List<OrayFileBox>();

        /// <summary>
        /// 当文件传输完成时触发
        /// </summary>
        public event CbGeneric<string, bool, string, bool> FileTransCompleted;
        /// <summary>
        /// 文件传输完成
        /// </summary>
        internal event CbGeneric<ITransferingProject> FileTransCompleted2;
        /// <summary>
        /// 当文件传输中断时触发
        /// </summary>
        public event CbGeneric<string, bool, FileTransDisrupttedType, string> FileTransDisruptted;
        public event CbGeneric<string, bool> FileTransStarted;
        public event CbSimple AllTaskFinished;

        //当需要离线发送时触发
        public event CbGeneric<ITransferingProject> FileNeedOfflineSend;

        IAgileLogger logger = null;
        /// <summary>
        /// When set, projects for which it returns false are ignored by the start, disruption,
        /// completion and resume handlers; progress updates are not filtered but only reach boxes
        /// that already exist.
        /// </summary>
        private ESBasic.Func<ITransferingProject, bool> projectFilter;

        public FileTransfer() {
            InitializeComponent();
        }

        /// <summary>
        /// Boxes draw themselves at the positions last assigned by AutoSizeChanged, so a relayout
        /// must be followed by InvalidateVisual to show up.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);
            foreach (OrayFileBox box in orayFileBoxes) {
                box.Draw(drawingContext);
            }
        }

        /// <summary>
        /// Only left-button presses are handled, and only the first box whose AllSize contains the
        /// point receives the click, so an earlier box wins where rectangles overlap.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            Point pos = e.GetPosition(this);
            for (int i = 0; i < orayFileBoxes.Count; i++) {
                OrayFileBox msgBox = orayFileBoxes[i];
                if (msgBox == null)
                    continue;
                if (msgBox.AllSize.Contains(pos))
                {
                    orayFileBoxes[i].OnMouseDown(pos);
                    return;
                }
            }
        }

        #region OnMouseMove
        /// <summary>
        /// Height of the rows completed so far in the current layout pass; reset at the start of
        /// every AutoSizeChanged.
        /// </summary>
        int totalHeight;
        /// <summary>
        /// The box currently under the pointer, kept so it can be told with OnMouseleave once the
        /// pointer is over no box at all.
        /// </summary>
        OrayFileBox lastOnEnterControl = null;
        /// <summary>
        /// Guards the layout loop and the read of the last box's offset in AutoSizeChanged.
        /// </summary>
        object locker2 = new object();

        /// <summary>
        /// The first box under the pointer gets OnMouseMove and becomes lastOnEnterControl; when no
        /// box contains the point, the remembered box gets OnMouseleave once and the tracking is
        /// cleared.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            Point pos = e.GetPosition(this);
            base.OnMouseMove(e);
            for (int i = 0; i < orayFileBoxes.Count; i++) {
                if (orayFileBoxes[i].AllSize.Contains(pos)) {
                    if (lastOnEnterControl == orayFileBoxes[i]) {
                        OrayFileBox msgBox = orayFileBoxes[i];
                        if (msgBox != null)
                            orayFileBoxes[i].OnMouseMove(pos);
                        return;
                    }
                    orayFileBoxes[i].OnMouseMove(pos);
                    lastOnEnterControl = orayFileBoxes[i];
                    return;
                }
            }
            if (lastOnEnterControl != null) {
                lastOnEnterControl.OnMouseleave();
                lastOnEnterControl = null;
            }
        }
        #endregion

        #region 方法

       /// <summary>
       /// Each call adds another set of handlers to fileOutter, and the filter passed here applies
       /// to every later event.
       /// </summary>
       internal void Initialize(IFileOutter _fileOutter, IAgileLogger agileLogger, IFileTransfer mySelfNetWork, ESBasic.Func<ITransferingProject, bool> filter)
        {
            this.fileOutter =  _fileOutter;
            this.logger = agileLogger;
            this.parent = mySelfNetWork;
            projectFilter = filter;

            this.SetFileEvents();            
        }

        private void SetFileEvents() {
            if (this.fileOutter != null) {
                fileOutter.FileTransferingEvents.FileTransStarted += new CbGeneric<ITransferingProject>(FileTransStarteds);
                fileOutter.FileTransferingEvents.FileTransCompleted += new CbGeneric<ITransferingProject>(fileTransCompleted);
                fileOutter.FileTransferingEvents.FileTransDisruptted += new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransDisruptteds);
                fileOutter.FileTransferingEvents.FileTransProgress += new CbFileSendedProgress(FileTransProgress);
                fileOutter.FileTransferingEvents.FileResumedTransStarted += new CbGeneric<ITransferingProject>(FileSenderManager_FileResumedTransStarted);
            }
        }

        /// <summary>
        /// Unsubscribing works because delegates built from the same instance method on the same
        /// target compare equal, so these removals match the handlers added in SetFileEvents.
        /// </summary>
        public void BeforeDispose() {
            if (this.fileOutter == null) {
                return;
            }
            fileOutter.FileTransferingEvents.FileTransStarted -= new CbGeneric<ITransferingProject>(FileTransStarteds);
            fileOutter.FileTransferingEvents.FileTransCompleted -= new CbGeneric<ITransferingProject>(fileTransCompleted);
            fileOutter.FileTransferingEvents.FileTransDisruptted -= new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransDisruptteds);
            fileOutter.FileTransferingEvents.FileTransProgress -= new CbFileSendedProgress(FileTransProgress);
            fileOutter.FileTransferingEvents.FileResumedTransStarted -= new CbGeneric<ITransferingProject>(FileSenderManager_FileResumedTransStarted);
        }

        //检测是否存在ProjectID的对象
        private OrayFileBox IsExistFileBox(string id) {
            // Returns the first box whose MsgID equals the id, or null when none matches.
            return orayFileBoxes.Find(x => x.MsgID == id);
        }

        /// <summary>
        /// Removes the first matching box and collapses the parent when nothing is left, but does
        /// not relayout; callers follow it with AutoSizeChanged.
        /// </summary>
        private void RemoveFileBox(string id) {
            UiSafeInvoker.ActionOnUI(delegate () {
                OrayFileBox fileBox = orayFileBoxes.Find(x => x.MsgID == id);
                if (fileBox != null) {
                    this.orayFileBoxes.Remove(fileBox);
                }
                if (orayFileBoxes.Count < 1) {
                    this.parent.uIElement.Visibility = Visibility.Collapsed;
                }
            });
        }
        #endregion

        /// <summary>
        /// Hides the inherited ActualWidth so layout wraps by the parent's width rather than this
        /// control's own.
        /// </summary>
        private double ActualWidth {
            get {
                return parent.ActualWidth;
            }
        }

        #region 新版

        int offsetY = 8;
        int scrollOffsetY = 0;
        /// <summary>
        /// Places boxes left to right from x = 10 in 316-pixel steps and ends a row after any box
        /// where x + 602 exceeds the width. With width 700: the first box at x = 10 gives 612,
        /// which fits, so x becomes 326; the second box at 326 gives 928, which does not, so the
        /// row closes with totalHeight += its Height + 20. That yields two boxes per row, while a
        /// width of 600 yields one. The final height is the last box's OffsetY + 112, or 0 when the
        /// list is empty.
        /// </summary>
        internal void AutoSizeChanged() {
            int tmeHeight = 0;
            lock (locker2) {
                int x = 10;
                int y = 12 - scrollOffsetY;
                totalHeight = 0;
                for (int i = 0; i < orayFileBoxes.Count; i++) {
                    offsetY = y + totalHeight;
                    orayFileBoxes[i].SetOffsetY(offsetY, x);
                    // The row break is decided after the current box has been placed, so a box is
                    // never moved back to the next row even if it overflows.
                    if (x + 602 > this.ActualWidth) {
                        totalHeight += orayFileBoxes[i].Height + 20;
                        x = 10;
                        continue;
                    } else {
                        x += 316;
                        continue;
                    }
                }
                if (orayFileBoxes.Count > 0) {
                    OrayFileBox fileBox = orayFileBoxes[orayFileBoxes.Count - 1];
                    tmeHeight = fileBox.OffsetY + 112;
                }
            }
            // Set outside the lock; the value was captured while holding it.
            this.Height = tmeHeight;
            this.InvalidateVisual();
        }

        internal event Action ContentScrollToEnd;

        /// <summary>
        /// Reports the start, picks an icon from the file suffix, wires cancellation, appends the
        /// box, relayouts and then invokes ContentScrollToEnd without a null check, so a subscriber
        /// must be attached first.
        /// </summary>
        private void AddFileTransItem(TransferingProject project) {
            string status = project.IsSender ? "上传" : "下载";
            string message = project.ProjectName + " 开始" + status;
            this.parent.FileTransferState(message);

            OrayFileBox box = new OrayFileBox(project, this);
            string suffix = this.parent.helper.GetFileSuffix(project.ProjectName);
            ImageSource imgSource = this.parent.helper.GetFileImg(suffix);
            box.Initialize(imgSource);
            box.FileCanceled += new Action<string>(OrayFileBox_FileCanceled);
            orayFileBoxes.Add(box);
            AutoSizeChanged();
            ContentScrollToEnd();
        }

        //从http下载文件
        internal void AddFileTransItem(FileModel file, string sourceUrl) {
            string message =file.FileName+ " 开始下载";
            this.parent.FileTransferState(message);

            OrayFileBox box = new OrayFileBox(file, this);
            string suffix = this.parent.helper.GetFileSuffix(file.FileName);
            ImageSource imgSource = this.parent.helper.GetFileImg(suffix);
            box.Initialize4HttpDownloader(imgSource, sourceUrl);
            box.FileDownloadCompleted += OrayFileBox_FileDownloadCompleted;
            box.FileDownloadCancle += OrayFileBox_FileDownloadCancle;
            orayFileBoxes.Add(box);
            AutoSizeChanged();
            ContentScrollToEnd();
        }

        /// <summary>
        /// If the box has already been removed, nothing is reported and the list is left unchanged.
        /// </summary>
        private void OrayFileBox_FileDownloadCancle(string msgID) {
            OrayFileBox box = orayFileBoxes.Find(x => x.MsgID == msgID);
            if (box == null) {
                return;
            }
            string message = box.filename + "下载已取消";
            this.parent.FileTransferState(message);
            this.RefreshFileList(msgID);
        }

        /// <summary>
        /// A GroupFileDisk parent is notified before the box lookup, so it hears about the download
        /// even when no matching box remains.
        /// </summary>
        private void OrayFileBox_FileDownloadCompleted(string arg1, string arg2, ulong arg3) {
            var groupfileDisk = parent as GroupFileDisk;
            if (groupfileDisk != null) {
                groupfileDisk.FileDownloadComplete(arg1, arg2, arg3);
            }
            OrayFileBox box = orayFileBoxes.Find(x => x.MsgID == arg1);
            if (box == null) {
                return;
            }
            string message = box.filename + "下载已完成";
            this.parent.FileTransferState(message);
            this.RefreshFileList(arg1);
        }

        /// <summary>
        /// Cancellation raised by a box is moved onto the UI path, where the transfer is cancelled
        /// in fileOutter and then the box is removed.
        /// </summary>
        private void OrayFileBox_FileCanceled(string proID) {
            UiSafeInvoker.ActionOnUI(UISafe_FileCanceled, proID);
        }

        private void UISafe_FileCanceled(string proID) {
            if (fileOutter != null) {
                fileOutter.CancelTransfering(proID);
            }

            RefreshFileList(proID);
        }

        /// <summary>
        /// Same removal as RemoveFileBox, but the relayout runs inside the same UI action.
        /// </summary>
        private void RefreshFileList(string proID) {
            UiSafeInvoker.ActionOnUI(delegate () {
                OrayFileBox fileBox = orayFileBoxes.Find(x => x.MsgID == proID);
                if (fileBox != null) {
                    this.orayFileBoxes.Remove(fileBox);
                }
                if (orayFileBoxes.Count < 1) {
                    parent.uIElement.Visibility = Visibility.Collapsed;
                }
                AutoSizeChanged();
            });
        }

        private void FileTransStarteds(ITransferingProject info) {
            UiSafeInvoker.ActionOnUI(DofileTransStarted, info);
        }

        /// <summary>
        /// The cast requires the concrete TransferingProject and throws for any other
        /// ITransferingProject; a project id that already has a box only shows a tooltip, so the
        /// list never holds two boxes for one project through this path.
        /// </summary>
        private void DofileTransStarted(ITransferingProject info2) {
            UiSafeInvoker.ActionOnUI(() => {
                if (this.projectFilter != null) {
                    if (!this.projectFilter(info2)) {
                        return;
                    }
                }
                var info = (TransferingProject)info2;
                OrayFileBox box = IsExistFileBox(info.ProjectID);
                if (box != null) {
                    SelneVexCommonHelper.ShowToolTip("已存在重复的TransferingProject");
                    return;
                }

                if (parent.uIElement.Visibility == Visibility.Collapsed) {
                    this.parent.uIElement.Visibility = Visibility.Visible;
                }

                AddFileTransItem(info);
            });
        }

        private void FileTransProgress(string projectID, ulong total, ulong sended) {
            UiSafeInvoker.ActionOnUI(DofileTransProgress, projectID, total, sended);
        }

        /// <summary>
        /// Ids without a box are ignored, which covers projects rejected by the filter.
        /// </summary>
        private void DofileTransProgress(string projectID, ulong total, ulong sended) {
            OrayFileBox trans = IsExistFileBox(projectID);
            if (trans != null)
                trans.SetProgress(total, sended);
        }

        private void FileTransDisruptteds(ITransferingProject info, FileTransDisrupttedType disrupttedType, string cause) {
            UiSafeInvoker.ActionOnUI(DofileTransDisruptted, info, disrupttedType, cause);
        }

        /// <summary>
        /// A null cause is replaced by the helper's description for the disruption type and
        /// direction before the failure message is built and the box removed.
        /// </summary>
        private void DofileTransDisruptted(ITransferingProject info, FileTransDisrupttedType disrupttedType, string cause) {
            if (this.projectFilter != null) {
                if (!this.projectFilter(info)) {
                    return;
                }
            }

            OrayFileBox v = IsExistFileBox(info.ProjectID);
            if (v != null) {
                cause = cause ?? FileTransferingHelper.GetDescription4DisrupttedType(disrupttedType, info.IsSender);
                string status = info.IsSender ? "上传" : "下载";
                string message =info.ProjectName+status+ " 失败：" + cause;
                this.parent.FileTransferState(message);
                RemoveFileBox(v.MsgID);
                AutoSizeChanged();
            }
        }


        private void fileTransCompleted(ITransferingProject info) {
            UiSafeInvoker.ActionOnUI(dofileTransCompleted, info);
        }

        private void fileTransPaused(ITransferingProject info) {
            UiSafeInvoker.ActionOnUI(dofileTransPaused, info);
        }

        /// <summary>
        /// The parent's file list is refreshed before the box lookup, so it happens even for
        /// transfers with no box; the box is marked completed before it is removed, and any
        /// exception is logged at High level instead of escaping the handler.
        /// </summary>
        private void dofileTransCompleted(ITransferingProject info2) {
            try {
                if (this.projectFilter != null) {
                    if (!this.projectFilter(info2)) {
                        return;
                    }
                }
                var info = (TransferingProject)info2;
                this.parent.RefreshFiles();  
                OrayFileBox val = IsExistFileBox(info.ProjectID);
                if (val != null) {
                    val.Transmit_Completed();
                    string status = info2.IsSender ? "上传" : "下载";
                    string message =info2.ProjectName +" "+ status + "完成";
                    this.parent.FileTransferState(message);
                    RemoveFileBox(val.MsgID);
                    AutoSizeChanged();
                }

            } catch (Exception e) {
                logger.Log(e, "ChatBoxCore.dofileTransCompleted", ErrorLevel.High);
            }
        }

        private void dofileTransPaused(ITransferingProject info) {
            if (this.projectFilter != null) {
                if (!this.projectFilter(info)) {
                    return;
                }
            }

            OrayFileBox val = IsExistFileBox(info.ProjectID);
            if (val != null) {
                string status = info.IsSender ? "上传" : "下载";
                string message = info.ProjectName + " " + status + " 失败：连接断开";
                this.parent.FileTransferState(message);
                RemoveFileBox(val.MsgID);
                AutoSizeChanged();
            }
        }

        private void FileSenderManager_FileResumedTransStarted(ITransferingProject info) {
            UiSafeInvoker.ActionOnUI(DofileSenderManager_FileResumedTransStarted, info);
        }

        /// <summary>
        /// An existing box means the resume is already shown and nothing changes; otherwise a new
        /// box is added, looked up again by project id and switched to the running state.
        /// </summary>
        private void DofileSenderManager_FileResumedTransStarted(ITransferingProject info2) {
            if (this.projectFilter != null) {
                if (!this.projectFilter(info2)) {
                    return;
                }
            }

            OrayFileBox val = IsExistFileBox(info2.ProjectID);
            if (val != null) {
                return;
            }

            if (parent.uIElement.Visibility == Visibility.Collapsed) {
                this.parent.uIElement.Visibility = Visibility.Visible;
            }

            AddFileTransItem((TransferingProject)info2);

            OrayFileBox val2 = IsExistFileBox(info2.ProjectID);
            if (val2 != null) {
                val2.Transmit_Running();
            }

            this.AutoSizeChanged();
        }
        #endregion
    }
}
