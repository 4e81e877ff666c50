/*
 * Lays out and draws a vertical list of chat message items on an injected surface control, routes
 * mouse input to them, and keeps file transfer items in step with file controller events. Items
 * are stacked in list order, each taking its RenderHeight plus NextItemSpaceLength, and the
 * running sum is pushed to the surface as the total scroll height whenever items are added,
 * removed or re-fitted to a new width. GetVisiblePage picks the items that cross the scrolled
 * viewport and caches them; scrolling, resizing, adding and removing drop that cache, so the next
 * render or hit test rebuilds it. Inject must run before anything that touches the surface, and
 * RegisterFileController must run before transfer events can reach the file items, which are
 * looked up by project ID. Dispose detaches the handlers it can reach and disposes the items.
 */
using System;
using System.Collections.Generic;
using SelneVex.Extensions.ChatRendering;
using ESPlus.FileTransceiver;
using System.Drawing;
using ESPlus.Application.FileTransfering;
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using System.Linq;
using SelneVex;
using ChatFileTransfer;
using Chat.Progress;
using Chat.Animated;
using Chat.Referenced;
using Chat.Text;
using ChatCardItems;
using ChatBubbleItems;
using App.Chat.Emotion;
using App.Chat.Snap;
using App.Chat.Text;
using App.Chat.Variants;

namespace ChatPanel
{
    /// <summary>
    /// Holds the renderer's whole state: the ordered item list, the height total, the cached
    /// visible page, the scroll offset and the current selection. Adding, removing and recalling
    /// items take a lock on this instance; the other members do not.
    /// </summary>
    class ChatRenderer : IChatRender, IDisposable
    {
        IRenderDataProvider renderDataProvider;
        /// <summary>
        /// userID is the local user and is compared against each speaker ID to mark own messages;
        /// friendID is the only sender whose incoming file requests are shown.
        /// </summary>
        string userID, friendID;
        /// <summary>
        /// When set, the name flag is passed to items for other speakers' messages; own messages
        /// always get false.
        /// </summary>
        bool extractUserName;
        /// <summary>
        /// File items keyed by transfer project ID, so the transfer event handlers can find the
        /// item to update; entries are added in AddChatItemFile.
        /// </summary>
        ObjectManager<string, FileChatItem> fileChatItems = new ObjectManager<string, FileChatItem>();

        /// <summary>
        /// fileController serves the buttons on own file items and fileOutter those on others'
        /// items; they may be one object, which changes how RegisterFileController subscribes
        /// events.
        /// </summary>
        IFileController4Render fileController;
        IFileController4Render fileOutter;
        /// <summary>
        /// Decides which transfer projects belong to this conversation; when none is given it
        /// accepts every project.
        /// </summary>
        System.Func<ITransferingProject, bool> filter4MyProject;
        IFileOperator pcOperator;
        ISysRender sysRender;
        IChatControl sufaceControl;
        /// <summary>
        /// Running sum of RenderHeight plus NextItemSpaceLength over all items, reported to the
        /// surface as its total scrollable height.
        /// </summary>
        int totalChatHeights = 0;
        List<IChatItem> chatItems = new List<IChatItem>();
        /// <summary>
        /// Cached result of GetVisiblePage; null marks it stale and forces a rebuild on the next
        /// call.
        /// </summary>
        ChatSession.ChatSessionState roorNode;
        /// <summary>
        /// Current vertical scroll offset of the surface, in the same coordinates as the summed
        /// item heights.
        /// </summary>
        int chatBoxYScroll = 0;
        Size surfaceSize;
        /// <summary>
        /// Base offset for the layout sums; nothing in this class changes it from 0.
        /// </summary>
        int totalHeight = 0;
        /// <summary>
        /// Item that took the last mouse press on its main body; mouse up, GetSelectedText and
        /// ClearSelText act on it.
        /// </summary>
        IChatItem curSelectItem;
        /// <summary>
        /// Extra slack around the viewport when deciding visibility; it stays 0 here, so only items
        /// that touch the viewport count.
        /// </summary>
        int visibleMargin = 0;
        /// <summary>
        /// Audio items by message ID, used by the playback animation methods and pruned in
        /// RemoveChatItem.
        /// </summary>
        Dictionary<string, AudioChatItem> audioItems = new Dictionary<string, AudioChatItem>();

        /// <summary>
        /// Raised with exceptions caught in the mouse down and mouse up handlers; with no
        /// subscriber they are dropped.
        /// </summary>
        public event Action<Exception> ExceptionOccured;

        /// <summary>
        /// Raised on a left release over a card item, with its message ID and the user ID the card
        /// carries.
        /// </summary>
        public event Action<string, string> CardClicked;
        public event Action<string> CommunicateClicked;
        public event Action<string> SnapClicked;

        /// <summary>
        /// Raised on a left release; the object is the image or audio payload taken from the
        /// selected item.
        /// </summary>
        public event Action<string, object> ImageClicked;
        public event Action<string, object> AudioMessageClicked;

        /// <summary>
        /// Point is RelativePoint
        /// </summary>
        public event Action<Point, ChatMessageType, string> ContextMenuCalled;
        /// <summary>
        /// Raised on a non-left press over an item's head image, with the press point and the
        /// speaker ID.
        /// </summary>
        public event Action<Point, string> HeadImageContextMenuCalled;

        /// <summary>
        /// string：speakerID
        /// </summary>
        public event Action<string> HeadImageClicked;

        /// <summary>
        /// Raised on a left press inside an item's main body when the item's own OnMouseDown did
        /// not handle it.
        /// </summary>
        public event Action<ChatMessageType, string> ChatItemClicked;

        /// <summary>
        /// The system renderer given to Inject; null until Inject runs.
        /// </summary>
        public ISysRender SysRender
        {
            get { return sysRender; }
        }
        /// <summary>
        /// Wires the renderer to its surface and identities, and must run before any member that
        /// reaches the surface. It subscribes the mouse, resize and scroll handlers and takes the
        /// current render size; the total height starts from the base offset and is rebuilt on the
        /// first render.
        /// </summary>
        public void Inject(ISysRender sysRender, IRenderDataProvider renderDataProvider, IChatControl sufaceControl, string userID, string friendID, bool extractUserName)
        {
            this.sysRender = sysRender;
            this.renderDataProvider = renderDataProvider;
            this.sufaceControl = sufaceControl;
            this.userID = userID;
            this.friendID = friendID;
            this.extractUserName = extractUserName;

            this.sufaceControl.WhenMouseDown += new Action<bool, Point>(sufaceControl_WhenMouseDown);
            this.sufaceControl.WhenMouseLeave += new Action<Point>(sufaceControl_WhenMouseLeave);
            this.sufaceControl.WhenMouseMove += new Action<Point>(sufaceControl_WhenMouseMove);
            this.sufaceControl.WhenMouseUp += new Action<bool, Point>(sufaceControl_WhenMouseUp);
            this.sufaceControl.RenderSurfaceSizeChanged += new Action<Size>(sufaceControl_RenderSurfaceSizeChanged);

            this.surfaceSize = this.sufaceControl.RenderSize;
            this.totalChatHeights = this.totalHeight;

            this.sufaceControl.RenderSurfaceYScrollChanged += new Action<int>(sufaceControl_RenderSurfaceYScrollChanged);
        }

        /// <summary>
        /// A scroll only moves the viewport, so the item layout stays and just the cached page is
        /// dropped.
        /// </summary>
        void sufaceControl_RenderSurfaceYScrollChanged(int yScroll)
        {
            roorNode = null;
            this.chatBoxYScroll = yScroll;
        }

        /// <summary>
        /// Re-fits every item to the new width, then rebuilds the total from the base offset,
        /// because item heights can change with width. E.g. two items of height 40 and 60, each
        /// with a gap of 10, give 0 + 50 + 70 = 120.
        /// </summary>
        void sufaceControl_RenderSurfaceSizeChanged(Size obj)
        {
            roorNode = null;
            this.surfaceSize = obj;
            this.totalChatHeights = this.totalHeight;
            for (int i = 0; i < this.chatItems.Count; i++)
            {
                IChatItem chatItem = this.chatItems[i];
                chatItem.ChangeSurfaceRenderWidth(this.surfaceSize.Width);
                // During a resize the gap added is the item's NextItemSpaceLength, the same one
                // AddChatItem uses.
                this.totalChatHeights += (chatItem.RenderHeight + chatItem.NextItemSpaceLength);
            }
            // The surface gets the rebuilt total so its scroll range matches the new layout.
            this.sufaceControl.SetRenderTotalHeight(this.totalChatHeights);
        }

        /// <summary>
        /// Uses one controller for both own and others' file items.
        /// </summary>
        public void RegisterFileController(IFileController4Render fileController, System.Func<ITransferingProject, bool> filter, IFileOperator fileOperator)
        {
            this.RegisterFileController(fileController, fileController, filter, fileOperator);
        }
        /// <summary>
        /// Hooks the renderer to file transfer events. It also sets RenderSettings.UseTtfResources
        /// from the render target's type; that setting is static, so it is shared by every
        /// instance.
        /// </summary>
        public void RegisterFileController(IFileController4Render fileController, IFileController4Render renderTarget, System.Func<ITransferingProject, bool> filter, IFileOperator fileOperator)
        {
            RenderSettings.UseTtfResources = renderTarget is ESPlus.Application.FileTransfering.Passive.IFileOutter;

            this.fileController = fileController;
            this.fileOutter = renderTarget;
            this.pcOperator = fileOperator;
            // A null filter becomes one that accepts every project.
            this.filter4MyProject = filter ?? (a => true);

            // The local controller reports outgoing requests plus all transfer state and progress
            // events.
            if (this.fileController != null)
            {
                this.fileController.FileRequestSent += new CbGeneric<ITransferingProject>(fileController_FileRequestSent);

                this.fileController.FileTransferingEvents.FileTransStarted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransStarted);
                this.fileController.FileTransferingEvents.FileTransProgress += new CbFileSendedProgress(FileTransferingEvents_FileTransProgress);
                this.fileController.FileTransferingEvents.FileTransDisruptted += new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransferingEvents_FileTransDisruptted);
                this.fileController.FileTransferingEvents.FileTransCompleted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransCompleted);
                this.fileController.FileTransferingEvents.FileResumedTransStarted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
            }
            if (this.fileOutter != null)
            {
                // A separate target gets its own request and transfer subscriptions. When both are
                // one object, its transfer events are already hooked above, so only incoming
                // requests are added and each update arrives once.
                if (this.fileOutter != this.fileController)
                {
                    this.fileOutter.FileRequestReceived += new CbFileRequestReceived(fileController_FileRequestReceived);
                    this.fileOutter.FileTransferingEvents.FileTransStarted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransStarted);
                    this.fileOutter.FileTransferingEvents.FileTransProgress += new CbFileSendedProgress(FileTransferingEvents_FileTransProgress);
                    this.fileOutter.FileTransferingEvents.FileTransDisruptted += new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransferingEvents_FileTransDisruptted);
                    this.fileOutter.FileTransferingEvents.FileTransCompleted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransCompleted);
                    this.fileOutter.FileTransferingEvents.FileResumedTransStarted += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
                }
                else
                {
                    this.fileController.FileRequestReceived += new CbFileRequestReceived(fileController_FileRequestReceived);
                }
            }
            else
            {
                // With no separate target, incoming requests are taken from the local controller.
                this.fileController.FileRequestReceived += new CbFileRequestReceived(fileController_FileRequestReceived);
            }
        }

        /// <summary>
        /// Shows an incoming file request as a not-started file item, only when the filter accepts
        /// it and the sender is this conversation's friend. A temporary TransferingProject is built
        /// just so the filter can be applied. saveDir is shown as the file name or path, and a
        /// non-empty comment sets the item's offline flag.
        /// </summary>
        void fileController_FileRequestReceived(string projectID, string senderID, ClientType clientType, string saveDir, ulong totalSize, ResumedProjectItem resumedPro, string comment)
        {
            {
                TransferingProject project = new TransferingProject() { ProjectID = projectID, SenderID = senderID, AccepterID = userID, Comment = comment, TotalSize = totalSize, IsSender = false, LocalSavePath = saveDir };
                if (!this.filter4MyProject(project))
                {
                    return;
                }

                bool notMySend = this.friendID != senderID;
                if (notMySend)
                {
                    return;
                }
            }

            AddChatItemFile(projectID, senderID, saveDir, totalSize, FileTransState.NotStart, isTrueFile: !string.IsNullOrEmpty(comment));
        }

        /// <summary>
        /// Shows an outgoing request. Projects the filter rejects are skipped, and so are projects
        /// that already have an item, so a repeated event adds nothing.
        /// </summary>
        void fileController_FileRequestSent(ITransferingProject project)
        {
            {
                if (!this.filter4MyProject(project))
                {
                    return;
                }

                if (this.fileChatItems.Get(project.ProjectID) != null)
                {
                    return;
                }
            }

            // The cast requires the project to be a TransferingProject so that its Comment can be
            // read.
            TransferingProject proj = (TransferingProject)project;
            AddChatItemFile(project.ProjectID, project.Sender, project.ProjectName, project.TotalSize, FileTransState.NotStart, isTrueFile: !string.IsNullOrEmpty(proj.Comment));
        }

        /// <summary>
        /// Maps the interruption reason to a displayed state: an active cancel shows as cancelled
        /// and every other reason as interrupted, with a description from the helper that depends
        /// on which side sent. Projects without an item are ignored.
        /// </summary>
        void FileTransferingEvents_FileTransDisruptted(ITransferingProject project, FileTransDisrupttedType reason, string stateMsg)
        {
            FileTransState state;
            switch (reason)
            {
                case FileTransDisrupttedType.ActiveCancel:
                    state = FileTransState.Cancelled; break;
                default:
                    state = FileTransState.Disruptted; break;
            }
            FileChatItem rendData = fileChatItems.Get(project.ProjectID);
            if (rendData != null)
            {
                rendData.SetTransferState(state, FileTransferingHelper.GetDescription4DisrupttedType(reason, project.IsSender));
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// A resumed transfer puts its item back into the transferring state; unknown projects are
        /// ignored.
        /// </summary>
        void FileTransferingEvents_FileResumedTransStarted(ITransferingProject obj)
        {
            FileChatItem rendData = fileChatItems.Get(obj.ProjectID);
            if (rendData != null)
            {
                rendData.SetTransferState(FileTransState.Trasnfering, null);
            }
        }

        void FileTransferingEvents_FileTransCompleted(ITransferingProject obj)
        {
            FileChatItem rendData = fileChatItems.Get(obj.ProjectID);
            if (rendData != null)
            {
                rendData.SetTransferState(FileTransState.Completed, null);
            }
        }

        /// <summary>
        /// Only the sent byte count is passed on, and totalBytes is not used here; unknown project
        /// IDs are ignored.
        /// </summary>
        void FileTransferingEvents_FileTransProgress(string projectID, ulong totalBytes, ulong sendedBytes)
        {
            FileChatItem rendData = fileChatItems.Get(projectID);
            if (rendData != null)
            {
                rendData.UpdateTransferProgress(sendedBytes);
            }
        }

        void FileTransferingEvents_FileTransStarted(ITransferingProject obj)
        {
            FileChatItem rendData = fileChatItems.Get(obj.ProjectID);
            if (rendData != null)
            {
                rendData.SetTransferState(FileTransState.Trasnfering, null);
            }
        }

        #region ---------------------------------------------------------------------------------------- Event
        /// <summary>
        /// Hit-tests the visible page from top to bottom, starting at its Position and adding each
        /// item's height and gap. The first item whose main body contains the point becomes the
        /// selection and receives the press; a head-image hit raises the head-image events instead.
        /// A left press clears any selection first.
        /// </summary>
        void sufaceControl_WhenMouseDown(bool isLeftButton, Point relaPoint)
        {
            try
            {
                if (isLeftButton)
                {
                    this.ClearSelText();
                }

                IChatItem lastSelItem = this.curSelectItem;
                ChatSession.ChatSessionState page = this.GetVisiblePage();
                IChatItem headItem = null;
                int beginY = page.Position;
                for (int i = 0; i < page.ChatItems.Count; i++)
                {
                    IChatItem item = page.ChatItems[i];

                    // The body hit is checked before the head hit on the same item, and the loop
                    // stops at the first hit of either kind.
                    if (item.MessageMainBodyContains(beginY, relaPoint))
                    {
                        this.curSelectItem = item;
                        bool handled = item.OnMouseDown(isLeftButton, beginY, relaPoint);
                        // The item's own handler takes priority; ChatItemClicked is raised only
                        // for unhandled left presses.
                        if (!handled && isLeftButton)
                        {
                            this.ChatItemClicked?.Invoke(item.ChatMessageType, item.MessageID);
                        }
                        break;
                    }
                    else if (item.HeadImageContains(beginY, relaPoint))
                    {
                        headItem = item;
                        break;
                    }

                    beginY += (item.RenderHeight + item.NextItemSpaceLength);
                }

                // A head-image hit returns here and leaves the selection and any earlier selected
                // item unchanged.
                if (headItem != null)
                {
                    if (isLeftButton)
                    {
                        this.HeadImageClicked?.Invoke(headItem.SpeakerID);
                    }
                    else
                    {
                        this.HeadImageContextMenuCalled?.Invoke(relaPoint, headItem.SpeakerID);
                    }
                    return;
                }

                // On a left press ClearSelText has already nulled the selection, so lastSelItem is
                // null here. This reset matters for other buttons, where a press on a different
                // item resets the old one.
                if (lastSelItem != null && lastSelItem != this.curSelectItem)
                {
                    lastSelItem.Reset();
                }
            }
            catch (Exception ex)
            {
                // Errors from item handlers are reported through the event and not rethrown, so
                // they do not propagate into the surface control's event.
                if (this.ExceptionOccured != null)
                {
                    this.ExceptionOccured(ex);
                }
            }
        }

        /// <summary>
        /// Finishes a press on the selected item. A non-left release raises ContextMenuCalled for
        /// it; a left release raises the event for each item type it matches, and these checks are
        /// independent of each other. After a non-left press that hit no item, the earlier
        /// selection is still set, so the menu is raised for that item.
        /// </summary>
        void sufaceControl_WhenMouseUp(bool isLeftButton, Point relaPoint)
        {
            try
            {
                if (this.curSelectItem == null)
                {
                    return;
                }
                this.curSelectItem.OnMouseUp(isLeftButton);

                if (!isLeftButton)
                {
                    this.ContextMenuCalled?.Invoke(relaPoint, this.curSelectItem.ChatMessageType, this.curSelectItem.MessageID);
                    return;
                }

                CardChatItem meg = this.curSelectItem as CardChatItem;
                if (meg != null)
                {
                    this.CardClicked?.Invoke(meg.MessageID, meg.GetUserId());
                }

                ProgressImageChatItem img = this.curSelectItem as ProgressImageChatItem;
                if (img != null)
                {
                    this.ImageClicked?.Invoke(img.MessageID, img.GetImage());
                }

                SnapChatItem fac = this.curSelectItem as SnapChatItem;
                if (fac != null)
                {
                    this.SnapClicked?.Invoke(fac.MessageID);
                }

                AudioChatItem aud = this.curSelectItem as AudioChatItem;
                if (aud != null)
                {
                    this.AudioMessageClicked?.Invoke(aud.MessageID, aud.GetPayload());
                }

                TextChatItem comu = this.curSelectItem as TextChatItem;
                if (comu != null)
                {
                    this.CommunicateClicked?.Invoke(comu.MessageID);
                }
            }
            catch (Exception ex)
            {
                if (this.ExceptionOccured != null)
                {
                    this.ExceptionOccured(ex);
                }
            }

        }

        /// <summary>
        /// Every visible item is told that the pointer left, whatever it was hovering.
        /// </summary>
        void sufaceControl_WhenMouseLeave(Point relaPoint)
        {
            ChatSession.ChatSessionState la = this.GetVisiblePage();
            foreach (IChatItem chatItem in la.ChatItems)
            {
                chatItem.OnMouseLeave();
            }
        }

        /// <summary>
        /// Tracks hover. The item under the pointer gets OnMouseMove and every other visible item
        /// gets OnMouseLeave, so the loop does not stop at the hit. The y offset advances in both
        /// branches so that later items keep their correct positions.
        /// </summary>
        void sufaceControl_WhenMouseMove(Point relaPoint)
        {
            ChatSession.ChatSessionState nodeList = this.GetVisiblePage();
            int normalizedBeginY = nodeList.Position;
            for (int i = 0; i < nodeList.ChatItems.Count; i++)
            {
                IChatItem chatItem = nodeList.ChatItems[i];
                if (!chatItem.MessageMainBodyContains(normalizedBeginY, relaPoint))
                {
                    chatItem.OnMouseLeave();
                    normalizedBeginY += (chatItem.RenderHeight + chatItem.NextItemSpaceLength);
                    continue;
                }
                chatItem.OnMouseMove(normalizedBeginY, relaPoint);
                normalizedBeginY += (chatItem.RenderHeight + chatItem.NextItemSpaceLength);
            }

        }

        #endregion

        #region ---------------------------------------------------------------------------------------- Method
        /// <summary>
        /// Resets the selected item, drops the selection and asks the surface to redraw; Inject
        /// must have run.
        /// </summary>
        public void ClearSelText()
        {
            IChatItem a = this.curSelectItem;
            if (a != null)
            {
                a.Reset();
            }

            this.curSelectItem = null;
            this.sufaceControl.InvalidateSurface();
        }

        /// <summary>
        /// Forwards the graphics object used for measuring to the system renderer.
        /// </summary>
        public void SetComputeGraphics(object graphics)
        {
            this.sysRender.SetComputeGraphics(graphics);
        }

        /// <summary>
        /// Only the first drawing context is kept, as a marker that the initial re-fit has run.
        /// </summary>
        object drawingContext;
        /// <summary>
        /// Draws each visible item at its y position. It starts from the page's Position and adds
        /// height and gap per item, the same walk the mouse handlers use.
        /// </summary>
        public void Render(object drawingContext)
        {
            this.sysRender.SetDrawingContext(drawingContext);
            // The first drawing context received triggers a pass that fits every existing item to
            // the current surface width, rebuilds the total height and drops the cached page. Later
            // contexts only replace the one used for drawing.
            if (this.drawingContext == null)
            {
                this.drawingContext = drawingContext;
                this.sufaceControl_RenderSurfaceSizeChanged(this.surfaceSize);
            }

            ChatSession.ChatSessionState page = this.GetVisiblePage();
            int beginY = page.Position;
            for (int i = 0; i < page.ChatItems.Count; i++)
            {
                IChatItem chatItem = page.ChatItems[i];
                chatItem.Render(this.sysRender, beginY);
                beginY += (chatItem.RenderHeight + chatItem.NextItemSpaceLength);
            }
        }

        /// <summary>
        /// Returns the cached page, or builds it by walking all items with a running y offset. An
        /// item is kept when it overlaps the viewport, which runs from the scroll offset to that
        /// offset plus the surface height. Position is the y of the first kept item, or 0 when no
        /// item is kept.
        /// </summary>
        public ChatSession.ChatSessionState GetVisiblePage()
        {
            if (this.roorNode != null)
            {
                return this.roorNode;
            }

            int visibleBeginY = this.chatBoxYScroll, visibleEndY;
            visibleEndY = this.chatBoxYScroll + this.surfaceSize.Height;
            int height = this.totalHeight;
            int? begInx = null;
            List<IChatItem> frameVisibleItems = new List<IChatItem>();
            for (int i = 0; i < this.chatItems.Count; i++)
            {
                IChatItem item = this.chatItems[i];
                int itemEndY = height + item.RenderHeight;
                bool intersect;
                // There are four cases: the item's top is inside the viewport; its bottom is
                // inside; its top is below the viewport start, so it lies wholly below; or it
                // starts above and counts only if it also ends below. E.g. with scroll 100 and
                // height 300 the viewport is 100 to 400: an item from 50 to 130 is kept by the
                // second case, one from 0 to 500 by the last, and one from 450 to 480 is dropped
                // by the third.
                if (height + this.visibleMargin >= visibleBeginY && height - this.visibleMargin <= visibleEndY)
                {
                    intersect = true;
                }
                else if (itemEndY + this.visibleMargin >= visibleBeginY && itemEndY - this.visibleMargin <= visibleEndY)
                {
                    intersect = true;
                }
                else if (height - this.visibleMargin >= visibleBeginY)
                {
                    intersect = false;
                }
                else
                {
                    intersect = itemEndY + this.visibleMargin > visibleEndY;
                }

                if (intersect)
                {
                    // Only the first kept item sets Position. Items are stacked in order, so with
                    // non-negative heights and gaps the kept items are consecutive, and callers
                    // can rebuild each one's y by adding heights and gaps from there.
                    if (begInx == null)
                    {
                        begInx = height;
                    }
                    frameVisibleItems.Add(item);
                }

                // The gap after an item counts toward the next item's top but not toward this
                // item's end.
                height += (item.RenderHeight + item.NextItemSpaceLength);
            }

            ChatSession.ChatSessionState page = new ChatSession.ChatSessionState();
            page.ChatItems = frameVisibleItems;
            page.Position = begInx ?? 0;
            this.roorNode = page;

            return this.roorNode;
        }

        /// <summary>
        /// Adds an image item. The item counts as mine when the speaker is userID, and the name
        /// flag is set only for others' messages. Width is the surface's current render width. A
        /// null position appends; otherwise the item is inserted at that list index.
        /// </summary>
        public void AddChatItemImage(string messageID, string speakerID, object imageKey, Size oriSize, IProgressObserverable observer = null, int? position=null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            IChatItem item = new ProgressImageChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, imageKey, oriSize, observer);
            this.AddChatItem(item,position);
        }

        /// <summary>
        /// Same ownership and placement rules as AddChatItemImage, for an animated image.
        /// </summary>
        public void AddChatItemGif(string messageID, string speakerID, GifImage gif, int? position = null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            IChatItem item = new GifChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, gif);
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Adds the text item and, when a quoted message is given, a quote item directly after it:
        /// at position + 1 when a position is given, otherwise appended right after the text.
        /// </summary>
        public void AddChatItemText(string messageID, string speakerID, string content, ReferencedChatMessage referencedMessage = null, Color? textColor = default, int? position = null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            EmotionTextChatItem chatItem = new EmotionTextChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, content, textColor);
            ReferencedChatItem item = referencedMessage == null ? null : new ReferencedChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, isMyMsg, referencedMessage);
            // The anchor link lets recall and remove delete the quote together with its text. It is
            // set before the text is added, so the gap added is the one layout and removal use.
            chatItem.Anchor = item;
            this.AddChatItem(chatItem, position);

            if (referencedMessage != null)
            {
                int? itemPostion = null;
                if (position != null)
                {
                    itemPostion = position + 1;
                }
                this.AddChatItem(item, itemPostion);
            }
        }

        /// <summary>
        /// Adds a TextChatItem for a media file path with its download state; a left release on it
        /// raises CommunicateClicked.
        /// </summary>
        public void AddChatItemMedia(string messageID, string speakerID, string savePath2Display, bool downloadComplete, int? position = null) 
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);
            
            TextChatItem item =  new TextChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, savePath2Display, downloadComplete);
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Adds a card item; a left release on it raises CardClicked with the card's user ID.
        /// </summary>
        public void AddChatItemCard(string messageID, string speakerID, string card, int? position = null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            CardChatItem item = new CardChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, card);
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Adds a snap item; a left release on it raises SnapClicked.
        /// </summary>
        public void AddChatItemSnap(string messageID, string speakerID, int? position = null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            SnapChatItem item = new SnapChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName);
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Also indexes the item by message ID for the playback methods. Dictionary.Add throws on a
        /// repeated message ID, and by then the item is already in the list.
        /// </summary>
        public void AddChatItemAudio(string messageID, string speakerID, int seconds, object savedAudioObject, int? position = null)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            AudioChatItem item = new AudioChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, messageID, speakerID, isMyMsg, extractUserName, seconds, savedAudioObject);
            this.AddChatItem(item, position);

            audioItems.Add(messageID, item);
        }

        /// <summary>
        /// System messages carry no speaker or data provider and are drawn as plain text.
        /// </summary>
        public void AddChatItemSystemMessage(string content, int? position = null)
        {
            PlainTextChatItem content2 = new PlainTextChatItem(this.sysRender, this.sufaceControl.RenderSize.Width, content, null);
            this.AddChatItem(content2, position);
        }

        /// <summary>
        /// Adds a time separator item built from the given time.
        /// </summary>
        public void AddChatItemTime(DateTime _time, int? position = null)
        {
            PlainTextChatItemVariant item = new PlainTextChatItemVariant(this.sysRender, this.sufaceControl.RenderSize.Width, _time);
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Adds an item the caller built, with no setup beyond what AddChatItem does.
        /// </summary>
        public void AddChatItemCustomized(IChatItem item, int? position = null)
        {
            this.AddChatItem(item, position);
        }

        /// <summary>
        /// Adds a file transfer item and registers it by project ID before it is listed, so
        /// transfer events that arrive afterwards find it. Its buttons are disabled when the
        /// other-side controller is an IBaseFileController, and every button click goes to
        /// WhenFileBoxButtonClicked.
        /// </summary>
        public void AddChatItemFile(string projectID, string speakerID, string fileNameOrSavePath, ulong totalSize, FileTransState state, int? position = null, bool isTrueFile = true)
        {
            bool isMyMsg = speakerID == this.userID;
            bool extractUserName = (this.extractUserName && !isMyMsg);

            FileChatItem item = new FileChatItem(this.sysRender, this.renderDataProvider, this.sufaceControl.RenderSize.Width, projectID, speakerID, isMyMsg, extractUserName, fileNameOrSavePath, totalSize, state);
            item.SetButtonEnable(!(this.fileOutter is ESPlus.Application.FileTransfering.IBaseFileController));
            item.AddButtonClicked(new CbGeneric<string, FileBoxButtonType, bool, string>(WhenFileBoxButtonClicked));
            // isTrueFile is stored as the item's IsOffline flag; the request handlers pass true
            // when the project has a comment.
            item.IsOffline = isTrueFile;

            this.fileChatItems.Add(projectID, item);
            this.AddChatItem(item, position);
        }
        /// <summary>
        /// Acts on a file item's button. Own items use fileController and others' items use
        /// fileOutter; Open and OpenFolder go to the file operator with the project ID and need no
        /// controller. Each action is skipped when the object it needs is null.
        /// </summary>
        void WhenFileBoxButtonClicked(string projectId, FileBoxButtonType buttonType, bool isMyself, string ApkHashCode)
        {
            IFileController4Render ft;

            if (isMyself)
            {
                ft = this.fileController;
            }
            else
            {
                ft = this.fileOutter;
            }

            bool openFile = buttonType == FileBoxButtonType.Open;
            if (openFile)
            {
                if (this.pcOperator != null)
                {
                    this.pcOperator.OpenFile(projectId);
                }
                return;
            }

            bool openFileFolder = buttonType == FileBoxButtonType.OpenFolder;
            if (openFileFolder)
            {
                if (pcOperator != null)
                {
                    pcOperator.OpenFolder(projectId);
                }
                return;
            }

            bool cancel = buttonType == FileBoxButtonType.Cancel;
            if (cancel)
            {
                if (ft != null)
                {
                    ft.CancelTransfering(projectId);
                }
                return;
            }

            bool accept = buttonType == FileBoxButtonType.Accept;
            if (accept)
            {
                if (ft == null)
                {
                    return;
                }

                // For own items the controller must still know the project; for others' items the
                // receive starts even without a project entry.
                ITransferingProject project = ft.GetProject(projectId);
                if (project == null && isMyself)
                {
                    return;
                }

                // The save path comes from the data provider, keyed by the hash code the item
                // passes.
                string FilePathToSave = this.renderDataProvider.GetFilePathToSave(ApkHashCode);
                ft.BeginReceiveFile(projectId, FilePathToSave);
                return;
            }

            bool reject = buttonType == FileBoxButtonType.Reject;
            if (reject)
            {
                if (ft != null)
                {
                    ft.RejectFile(projectId);
                }
                return;
            }

            bool turnOffLine = buttonType == FileBoxButtonType.TurnOffline;
            if (turnOffLine)
            {
                // The project is looked up before the transfer is cancelled, so its OriginPath is
                // read first. The offline send needs both the operator and a TransferingProject.
                TransferingProject project = ft?.GetProject(projectId) as TransferingProject;
                if (ft != null)
                {
                    ft.CancelTransfering(projectId);
                }
                if (pcOperator != null && project != null)
                {
                    pcOperator.TurnOfflineSendFile(project.OriginPath);
                }
            }
        }

        /// <summary>
        /// Central insertion used by every Add method, under a lock on this instance. Initialize
        /// runs before RenderHeight is read, and the item's redraw requests are routed to the
        /// surface. After the list changes, the total height grows and the cached page is dropped,
        /// so the next render sees the item.
        /// </summary>
        private void AddChatItem(IChatItem item, int? position = null)
        {
            lock (this)
            {
                item.Initialize();

                item.NeedRedraw += new Action<IChatItem>(item_ChatItemToDisposed);

                #region ---- Add ----
                if (position == null)
                {
                    this.chatItems.Add(item);
                }
                else
                {
                    // List.Insert throws when the index is negative or greater than the item
                    // count.
                    this.chatItems.Insert(position.Value, item);
                }
                #endregion

                this.totalChatHeights += (item.RenderHeight + item.NextItemSpaceLength);
                this.sufaceControl.SetRenderTotalHeight(this.totalChatHeights);

                this.roorNode = null;
            }
        }


        /// <summary>
        /// Takes the item out of the list and its height and gap off the total, drops it from the
        /// audio index, updates the surface and drops the cached page. The item is not disposed
        /// here.
        /// </summary>
        private void RemoveChatItem(IChatItem item)
        {
            lock (this)
            {
                this.chatItems.Remove(item);
                this.totalChatHeights -= (item.RenderHeight + item.NextItemSpaceLength);

                if (item is AudioChatItem)
                {
                    this.audioItems.Remove(item.MessageID);
                }

                this.sufaceControl.SetRenderTotalHeight(this.totalChatHeights);

                this.roorNode = null;
            }
        }

        /// <summary>
        /// Answers an item's NeedRedraw by invalidating the whole surface.
        /// </summary>
        void item_ChatItemToDisposed(IChatItem obj)
        {
            this.sufaceControl.InvalidateSurface();
        }

        /// <summary>
        /// Recalls the message with the default tip text.
        /// </summary>
        public void RecallChatMessage(string messageID)
        {
            this.RecallChatMessage(messageID, null);
        }
        /// <summary>
        /// Replaces the first item with this message ID by a plain tip at the same index, then
        /// removes its quote item if it has one. The tip starts with the resource text for own
        /// messages or with the speaker's name; a non-empty tipMessageID replaces that start, and a
        /// resource suffix is appended. E.g. for [A, T, Q, B] with T quoting Q: removing T gives
        /// [A, Q, B], the tip goes to index 1 to give [A, tip, Q, B], and Q is removed last.
        /// Unknown IDs do nothing.
        /// </summary>
        public void RecallChatMessage(string messageID, string tipMessageID)
        {
            lock (this)
            {
                int joyIndex = this.chatItems.FindIndex(a => a.MessageID == messageID);
                if (joyIndex >= 0)
                {
                    IChatItem chatItem = this.chatItems[joyIndex];
                    string jsonMessage = (chatItem.SpeakerID == this.userID)? InnerResource.TheString("ID_40"): this.renderDataProvider.GetUserName(chatItem.SpeakerID);
                    if (!string.IsNullOrEmpty(tipMessageID))
                    {
                        jsonMessage = tipMessageID;
                    }
                    jsonMessage += InnerResource.TheString("ID_90");

                    this.RemoveChatItem(chatItem);

                    {
                        PlainTextChatItem content2 = new PlainTextChatItem(this.sysRender, this.sufaceControl.RenderSize.Width, jsonMessage, null);

                        this.AddChatItem(content2, joyIndex);
                    }

                    if (chatItem is EmotionTextChatItem) 
                    {
                        EmotionTextChatItem textChatItem = chatItem as EmotionTextChatItem;
                        if (textChatItem.Anchor != null)
                        {
                            RemoveChatItem(textChatItem.Anchor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first item with this message ID, together with its quote item, and leaves no
        /// tip; unknown IDs do nothing.
        /// </summary>
        public void RemoveChatMessage(string messageID)
        {
            lock (this)
            {
                IChatItem chatItem = this.chatItems.FirstOrDefault((a) => { return a.MessageID == messageID; });
                if (chatItem != null)
                {
                    this.RemoveChatItem(chatItem);

                    if (chatItem is EmotionTextChatItem)
                    {
                        EmotionTextChatItem textChatItem = chatItem as EmotionTextChatItem;
                        if (textChatItem.Anchor != null)
                        {
                            RemoveChatItem(textChatItem.Anchor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unknown message IDs are ignored.
        /// </summary>
        public void StartPlayAudioMessageAnimation(string messageID)
        {
            if (!this.audioItems.ContainsKey(messageID))
            {
                return;
            }

            this.audioItems[messageID].StartPlayback();
        }

        /// <summary>
        /// A null ID stops every audio item; otherwise only the named one, if it is known.
        /// </summary>
        public void StopPlayAudioMessageAnimation(string messageID = null)
        {
            if (messageID == null)
            {
                foreach (var item in this.audioItems.Values)
                {
                    item.StopPlayback();
                }
                return;
            }
            if (!this.audioItems.ContainsKey(messageID))
            {
                return;
            }

            this.audioItems[messageID].StopPlayback();
        }
        /// <summary>
        /// Returns false for message IDs with no audio item.
        /// </summary>
        public bool IsPlayingAudioMessageAnimation(string messageID)
        {
            if (!this.audioItems.ContainsKey(messageID))
            {
                return false;
            }

            return this.audioItems[messageID].IsPlaying();
        }
        #endregion

        #region ---------------------------------------------------------------------------------------- IDispose
        public void Dispose()
        {
            // Items are disposed, and the handlers subscribed on the surface and on the file
            // controllers are detached.
            if (this.sufaceControl != null)
            {
                // Handlers are removed with new delegates for the same methods, which C# delegate
                // equality matches to the ones that were added.
                this.sufaceControl.WhenMouseDown -= new Action<bool, Point>(sufaceControl_WhenMouseDown);
                this.sufaceControl.WhenMouseLeave -= new Action<Point>(sufaceControl_WhenMouseLeave);
                this.sufaceControl.WhenMouseMove -= new Action<Point>(sufaceControl_WhenMouseMove);
                this.sufaceControl.WhenMouseUp -= new Action<bool, Point>(sufaceControl_WhenMouseUp);
                this.sufaceControl.RenderSurfaceSizeChanged -= new Action<Size>(sufaceControl_RenderSurfaceSizeChanged);
                this.sufaceControl.RenderSurfaceYScrollChanged -= new Action<int>(sufaceControl_RenderSurfaceYScrollChanged);
            }
            if (this.fileController != null)
            {
                this.fileController.FileRequestSent -= new CbGeneric<ITransferingProject>(fileController_FileRequestSent);
                this.fileController.FileRequestReceived -= new CbFileRequestReceived(fileController_FileRequestReceived);
                this.fileController.FileTransferingEvents.FileTransStarted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransStarted);
                this.fileController.FileTransferingEvents.FileTransProgress -= new CbFileSendedProgress(FileTransferingEvents_FileTransProgress);
                this.fileController.FileTransferingEvents.FileTransDisruptted -= new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransferingEvents_FileTransDisruptted);
                this.fileController.FileTransferingEvents.FileTransCompleted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransCompleted);
                this.fileController.FileTransferingEvents.FileResumedTransStarted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
            }
            // The target's handlers exist only when it is a separate object, matching the
            // subscriptions in RegisterFileController.
            if (this.fileOutter != null && this.fileOutter != this.fileController)
            {
                this.fileOutter.FileRequestReceived -= new CbFileRequestReceived(fileController_FileRequestReceived);
                this.fileOutter.FileTransferingEvents.FileTransStarted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransStarted);
                this.fileOutter.FileTransferingEvents.FileTransProgress -= new CbFileSendedProgress(FileTransferingEvents_FileTransProgress);
                this.fileOutter.FileTransferingEvents.FileTransDisruptted -= new CbGeneric<ITransferingProject, FileTransDisrupttedType, string>(FileTransferingEvents_FileTransDisruptted);
                this.fileOutter.FileTransferingEvents.FileTransCompleted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransCompleted);
                this.fileOutter.FileTransferingEvents.FileResumedTransStarted -= new CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
            }
            // Items are disposed and both lists are emptied; fileChatItems keeps its entries.
            foreach (IChatItem chatItem in this.chatItems)
            {
                chatItem.Dispose();
            }
            this.chatItems.Clear();
            this.audioItems.Clear();
        }

        #endregion

        /// <summary>
        /// Only emotion text items expose selected text; any other selection, or none, gives null.
        /// </summary>
        public string GetSelectedText()
        {
            EmotionTextChatItem textItem = this.curSelectItem as EmotionTextChatItem;
            if(textItem == null)
            {
                return null;
            }
            else
            {
                return textItem.SelectedText;
            }
        }

        /// <summary>
        /// Sets the highlight color on every emotion text item from this speaker, and null is
        /// passed through as given. The surface is not invalidated here.
        /// </summary>
        public void ChangeChatItemTextColor(string speakerID, Color? textColor)
        { 
            foreach (IChatItem item in this.chatItems)
            {
                EmotionTextChatItem textChatItem = item as EmotionTextChatItem;
                if (textChatItem != null && textChatItem.SpeakerID == speakerID)
                {
                    textChatItem.HighlightColor = textColor;
                }
            }
        }
    }
}
