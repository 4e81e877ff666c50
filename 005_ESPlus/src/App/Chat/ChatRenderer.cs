/*
 * Keeps an ordered list of chat bubbles, lays them out as one vertical column and draws only the
 * ones that fall inside the scrolled view. Initialize must run first: it stores the drawing
 * service, the data provider and the control, and it subscribes to the control's mouse, resize and
 * scroll events. Items enter through the Add methods and file-transfer events. They leave through
 * recall or removal. Each change updates a running total height, which is pushed to the control,
 * and clears the cached visible page. Render, the mouse handlers and the layout all walk the page
 * with the same step, item bottom plus ChatStyle.ChatItemBlank, so a bubble is drawn where it is
 * hit-tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using SelneVex.Extensions.ChatRendering;
using ESPlus.Application.FileTransfering;
using ESPlus.FileTransceiver;
using App.Chat.Transfers;
using CardChat;
using ChatBaseLibrary;
using ChatBubbleCore;
using ChatDataModels;
using ChatStyling;
using ChatSwitches;
using ProgressImageRendering;
using SessionState;
using SnapRendering;
using TextEmotionChat;

namespace App.Chat
{   
    /// <summary>
    /// 聊天渲染器
    /// </summary>
    internal class ChatRenderer : IChatRender
    {
        #region Fields
        
        /// <summary>
        /// Supplies user names and save paths, and is passed into every bubble that shows a sender.
        /// </summary>
        private IRenderDataProvider renderDataProvider;
        private string localUserID;     
        private string destUserID;
        private bool isGroup;
        /// <summary>
        /// Lets the transfer event handlers, which know only a project ID, find the bubble they
        /// should update.
        /// </summary>
        private ObjectManager<String, FileMessageItem> fileBoxManager; //key=ProjectID
        private IFileController4Render fileController4Render;
        /// <summary>
        /// An optional second event source. It is equal to the first when the single-controller
        /// overload is used.
        /// </summary>
        private IFileController4Render fileController4Render2;
        /// <summary>
        /// Decides whether a transfer project belongs to this chat. Only the request handlers
        /// consult it.
        /// </summary>
        private Func<ITransferingProject, bool> applicationFilter;
        private IFileOperator fileOperator;
        private ISysRender sysRender;
        private IChatControl chatControl;
        /// <summary>
        /// Running sum of startY and, for each item, its bottom plus ChatItemBlank. It is sent to
        /// the control as the scrollable height.
        /// </summary>
        private int totalRenderHeight;
        private List<ChatBubbleBase> oChatList;
        /// <summary>
        /// Cache of the visible items. It is set to null whenever the size, the scroll position or
        /// the item list changes.
        /// </summary>
        private SessionData currentPage;
        /// <summary>
        /// Scroll offset reported by the control, in layout coordinates.
        /// </summary>
        private int currentScrollYPoint;
        private Size renderSurSize;
        /// <summary>
        /// Y offset of the first item in the layout.
        /// </summary>
        private int startY;
        /// <summary>
        /// Used only to tell whether Render has run before. Its value is never read again.
        /// </summary>
        private object lastDrawingContext;
        #endregion

        #region Render Events

        /// <summary>
        /// Raised with any exception thrown while a mouse-down is handled. If nobody subscribes,
        /// the exception is dropped.
        /// </summary>
        public event Action<Exception> ExceptionOccured;

        public event Action<string, string> CardClicked;

        public event Action<string> SnapClicked;

        public event Action<string, object> ImageClicked;

        /// <summary>
        /// Raised on a right-button press over an item, with the press location, the message type
        /// and the message ID.
        /// </summary>
        public event Action<Point, ChatMessageType, string> ContextMenuCalled;
        #endregion

        #region 外部可以访问的接口

        /// <summary>
        /// Must be called before any other member, because every Add method and every handler reads
        /// chatControl and sysRender. It also subscribes to the control's events, so calling it
        /// twice would attach every handler twice.
        /// </summary>
        public void Initialize(ISysRender sysRender, IRenderDataProvider renderDataSource, IChatControl chatControl, string localUserID, string destUserID, bool isGroup)
        {
            this.sysRender = sysRender;
            this.renderDataProvider = renderDataSource;
            this.chatControl = chatControl;
            this.chatControl.WhenMouseDown += new Action<bool, Point>(chatControl_MouseDown);
            this.chatControl.WhenMouseUp += new Action<Point>(chatControl_WhenMouseUp);
            this.chatControl.WhenMouseMove += new Action<Point>(chatControl_WhenMouseMove);
            this.chatControl.WhenMouseLeave += new Action<Point>(chatControl_WhenMouseLeave);

            this.localUserID = localUserID;
            this.destUserID = destUserID;
            this.isGroup = isGroup;
            // The height starts at the layout's top offset because no items exist yet. Each
            // AddChatItem then adds to it.
            this.totalRenderHeight = this.startY;

            // A resize re-measures every item. A scroll only records the new offset and drops the
            // cached page.
            this.chatControl.RenderSurfaceSizeChanged += new Action<Size>(chatControl_RenderControlLoaded);
            this.chatControl.RenderSurfaceYScrollChanged += new Action<int>(chatControl_RenderControlScaned);
        }

        /// <summary>
        /// Passes the same controller in both slots. The equality check in the four-argument
        /// overload then makes sure its handlers are attached once, not twice.
        /// </summary>
        public void RegisterFileController(IFileController4Render fileController4Render, Func<ITransferingProject, bool> applicationFilter, IFileOperator fileOperator)
        {
            this.RegisterFileController(fileController4Render, fileController4Render, applicationFilter, fileOperator);
        }

        /// <summary>
        /// Attaches the same set of handlers to each distinct non-null controller, so the events of
        /// both sources feed one set of bubbles. Button actions such as Cancel, Accept and Reject
        /// always go through the first controller.
        /// </summary>
        public void RegisterFileController(IFileController4Render fileController4Render, IFileController4Render fileController4Render2, Func<ITransferingProject, bool> applicationFilter, IFileOperator fileOperator)
        {
            this.fileController4Render = fileController4Render;
            this.fileController4Render2 = fileController4Render2;
            this.fileOperator = fileOperator;
            // A null filter becomes accept-all, so the request handlers can call it without
            // checking for null.
            this.applicationFilter = applicationFilter ?? (project => true);
            if (this.fileController4Render != null)
            {
                this.fileController4Render.FileRequestSent += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileRequestSent);
                this.fileController4Render.FileRequestReceived += new CbFileRequestReceived(fileController4Render_FileRequestReceived);
                this.fileController4Render.FileTransferingEvents.FileTransStarted += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileTransStarted);
                this.fileController4Render.FileTransferingEvents.FileTransProgress += new CbFileSendedProgress(fileController4Render_FileSendedProgress);
                this.fileController4Render.FileTransferingEvents.FileTransDisruptted += new ESBasic.CbGeneric<ITransferingProject, FileTransDisrupttedType>(fileController4Render_FileTransDisruptted);
                this.fileController4Render.FileTransferingEvents.FileTransCompleted += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileSendingCompleted);
                this.fileController4Render.FileTransferingEvents.FileResumedTransStarted += new ESBasic.CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
                this.fileController4Render.FileTransferingEvents.FileTransPaused += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransPaused);
            }

            // Reference equality skips the second subscription when both arguments are the same
            // object, so each event is handled only once.
            if (this.fileController4Render2 != null && this.fileController4Render2 != this.fileController4Render)
            {
                this.fileController4Render2.FileRequestSent += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileRequestSent);
                this.fileController4Render2.FileRequestReceived += new CbFileRequestReceived(fileController4Render_FileRequestReceived);
                this.fileController4Render2.FileTransferingEvents.FileTransStarted += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileTransStarted);
                this.fileController4Render2.FileTransferingEvents.FileTransProgress += new CbFileSendedProgress(fileController4Render_FileSendedProgress);
                this.fileController4Render2.FileTransferingEvents.FileTransDisruptted += new ESBasic.CbGeneric<ITransferingProject, FileTransDisrupttedType>(fileController4Render_FileTransDisruptted);
                this.fileController4Render2.FileTransferingEvents.FileTransCompleted += new ESBasic.CbGeneric<ITransferingProject>(fileController4Render_FileSendingCompleted);
                this.fileController4Render2.FileTransferingEvents.FileResumedTransStarted += new ESBasic.CbGeneric<ITransferingProject>(FileTransferingEvents_FileResumedTransStarted);
                this.fileController4Render2.FileTransferingEvents.FileTransPaused += new CbGeneric<ITransferingProject>(FileTransferingEvents_FileTransPaused);
            }
        }

        /// <summary>
        /// Sets the drawing context first, because each bubble draws through sysRender.
        /// </summary>
        public void Render(object drawingContext)
        {
            this.sysRender.SetDrawingContext(drawingContext);

            // On the first call with a drawing context, the cached page is dropped, every item is
            // re-measured to the current surface width and the total height is rebuilt.
            if (this.lastDrawingContext == null)
            {
                this.lastDrawingContext = drawingContext;
                this.chatControl_RenderControlLoaded(this.renderSurSize);
            }

            // Only visible items are drawn. Their start Y comes from the page, so the draw
            // positions match the ones GetCurrentPage computed.
            SessionData page = this.GetCurrentPage();
            // Revision holds the layout Y of the first visible item, not a version number.
            int y = page.Revision;
            foreach (ChatBubbleBase chatItem in page.Items)
            {
                chatItem.Render(this.sysRender, y);
                // The step must match GetCurrentPage and the mouse handlers, or the drawn bubbles
                // and the hit areas drift apart.
                y += chatItem.GetBottom() + ChatStyle.ChatItemBlank;
            }
        }

        #endregion

        /// <summary>
        /// 获取当前可见区域内的聊天项。
        /// </summary>
        public SessionData GetCurrentPage()
        {
            // Returns the cached page until a resize, a scroll, an add or a remove sets it to
            // null. A bubble update alone keeps the cache.
            if (this.currentPage != null)
            {
                return this.currentPage;
            }

            // The view covers the layout rows from the scroll offset down to the offset plus the
            // surface height.
            int viewTop = this.currentScrollYPoint;
            int viewBottom = this.currentScrollYPoint + this.renderSurSize.Height;
            int y = this.startY;
            int? firstY = null;
            List<ChatBubbleBase> visibleItems = new List<ChatBubbleBase>();

            for (int index = 0; index < this.oChatList.Count; index++)
            {
                ChatBubbleBase chatItem = this.oChatList[index];
                int bottom = y + chatItem.GetBottom();

                // An item is visible if its top or its bottom lies in the view, or if it spans the
                // whole view. With a view of 100..500, an item at 80..130 passes the second test,
                // one at 40..90 fails all three, and one at 50..600 passes the third.
                bool visible = (y >= viewTop && y <= viewBottom)
                    || (bottom >= viewTop && bottom <= viewBottom)
                    || (y < viewTop && bottom > viewBottom);
                if (visible)
                {
                    if (firstY == null)
                    {
                        firstY = y;
                    }
                    visibleItems.Add(chatItem);
                }

                y += chatItem.GetBottom() + ChatStyle.ChatItemBlank;
            }

            SessionData page = new SessionData();
            page.Items = visibleItems;
            // With no visible item, for example an empty list, the page is empty and Revision
            // falls back to 0.
            page.Revision = firstY ?? 0;
            this.currentPage = page;

            return this.currentPage;
        }

        #region 界面事件

        /// <summary>
        /// Also called from Render on its first call. It clears the cache and rebuilds the total
        /// height from scratch after re-wrapping each item to the new width, because wrapping can
        /// change each item's bottom.
        /// </summary>
        private void chatControl_RenderControlLoaded(Size surfaceSize)
        {
            this.currentPage = null;
            this.renderSurSize = surfaceSize;    
            this.totalRenderHeight = this.startY;
            // Each item's width is updated before its bottom is read, so the total uses the new
            // heights.
            for (int index = 0; index < this.oChatList.Count; index++)
            {
                this.oChatList[index].UpdateWidth(this.renderSurSize.Width);
                this.totalRenderHeight += this.oChatList[index].GetBottom() + ChatStyle.ChatItemBlank;
            }
            // Sends the new scrollable height so the control's scroll range matches the rebuilt
            // layout.
            this.chatControl.SetRenderTotalHeight(this.totalRenderHeight);
        }

        /// <summary>
        /// A scroll does not change heights, so it only records the offset and drops the cached
        /// page. The next page request recomputes the visible items.
        /// </summary>
        private void chatControl_RenderControlScaned(int surfaceYScrollPosition)
        {
            this.currentPage = null;
            this.currentScrollYPoint = surfaceYScrollPosition;
        }

        /// <summary>
        /// Clears the hover or active state of every visible item when the pointer leaves the
        /// surface.
        /// </summary>
        private void chatControl_WhenMouseLeave(Point location)
        {
            SessionData page = this.GetCurrentPage();
            foreach (ChatBubbleBase chatItem in page.Items)
            {
                chatItem.OnDeactivated();
            }
        }

        /// <summary>
        /// Hit-tests each visible item at its layout Y. The item under the pointer gets the move
        /// and every other item is deactivated, so at most the hovered bubbles stay active.
        /// </summary>
        private void chatControl_WhenMouseMove(Point location)
        {
            SessionData page = this.GetCurrentPage();
            int yPosition = page.Revision;

            // The offset advances for every item, hit or not, so each Contains test uses that
            // item's own top.
            for (int i = 0; i < page.Items.Count; i++)
            {
                ChatBubbleBase chatItem = page.Items[i];
                if (chatItem.Contains(yPosition, location))
                {
                    chatItem.OnPointerMoved(yPosition, location);
                }
                else
                {
                    chatItem.OnDeactivated();
                }
                // The same step as Render, which keeps the hit areas in line with what is drawn.
                yPosition += chatItem.GetBottom() + ChatStyle.ChatItemBlank;
            }
        }

        /// <summary>
        /// Every visible item gets OnActivated, whatever the location.
        /// </summary>
        private void chatControl_WhenMouseUp(Point location)
        {
            SessionData page = this.GetCurrentPage();
            foreach (ChatBubbleBase chatItem in page.Items)
            {
                chatItem.OnActivated();
            }
        }

        /// <summary>
        /// leftOrRight is true for the left button and false for the right. The first visible item
        /// that contains the point receives the input, and then a public event is raised depending
        /// on the button and the item type.
        /// </summary>
        private void chatControl_MouseDown(bool leftOrRight, Point location)
        {
            try
            {
                SessionData page = this.GetCurrentPage();

                int yPosition = page.Revision;
                ChatBubbleBase currentItem = null;
                // The loop stops at the first match, so if items overlap, the earlier one wins.
                for (int i = 0; i < page.Items.Count; i++)
                {
                    ChatBubbleBase chatItem = page.Items[i];
                    if (chatItem.Contains(yPosition, location))
                    {
                        currentItem = chatItem;
                        chatItem.OnPointerInput(leftOrRight, yPosition, location);
                        break;
                    }
                    // The offset grows only for items that miss, because a hit leaves the loop.
                    yPosition += chatItem.GetBottom() + ChatStyle.ChatItemBlank;
                }

                if (currentItem == null)
                {
                    return;
                }

                // A right press always ends here, after the context-menu event, so the
                // type-specific click events fire only for the left button.
                if (false == leftOrRight)
                {
                    if (this.ContextMenuCalled != null)
                        this.ContextMenuCalled(location, currentItem.MessageType(), currentItem.MessageID);
                    return;
                }

                // Each bubble type has its own click event. An item that is none of the three
                // types raises nothing.
                CardChatItem cardItem = currentItem as CardChatItem;
                if (cardItem != null)
                {
                    if (this.CardClicked != null)
                        this.CardClicked(cardItem.MessageID, cardItem.HandleClickEvent());
                }

                ProgressImageElement imageItem = currentItem as ProgressImageElement;
                if (imageItem != null)
                {
                    if (this.ImageClicked != null)
                        this.ImageClicked(imageItem.MessageID, imageItem.GetImage());
                }

                SnapElement snapItem = currentItem as SnapElement;
                if (snapItem != null)
                {
                    if (this.SnapClicked != null)
                        this.SnapClicked(snapItem.MessageID);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a bubble or a subscriber is passed to this event, not up
                // to the control.
                if (this.ExceptionOccured != null)
                    this.ExceptionOccured(ex);
            }
        }

        #endregion

        #region 开发ChatEditorApi

        /// <summary>
        /// A null index appends the item at the end. Otherwise it is inserted at that list
        /// position, which moves later items down but still adds its height to the total.
        /// </summary>
        private void AddChatItem(ChatBubbleBase chatItem, int? index = default)
        {
            // Locks the renderer instance so the list, the total height and the cache change
            // together. RecallChatMessage holds the same lock when it calls in, which works
            // because the lock is reentrant.
            lock (this)
            {
                chatItem.Initialize();
                // Later changes to the bubble only cause a redraw through chatItem_Updated.
                chatItem.AddUpdatedHandler(new Action<ChatBubbleBase>(chatItem_Updated));

                // Every Add method appends. Only RecallChatMessage passes a position.
                if (index == null)
                {
                    this.oChatList.Add(chatItem);
                }
                else
                {
                    this.oChatList.Insert(index.Value, chatItem);
                }

                // The height is read after Initialize, which may be what sets it. It uses the same
                // step as the layout walk.
                this.totalRenderHeight += chatItem.GetBottom() + ChatStyle.ChatItemBlank;
                this.chatControl.SetRenderTotalHeight(this.totalRenderHeight);

                // Dropping the cache makes the next render or mouse event recompute the visible
                // page with the new item.
                this.currentPage = null;
            }
            
        }

        /// <summary>
        /// Only asks the control to repaint. It does not recompute the layout or the cached page.
        /// </summary>
        private void chatItem_Updated(ChatBubbleBase chatItem)
        {
            this.chatControl.InvalidateSurface(); 
        }

        /// <summary>
        /// Removes by reference and subtracts the same amount AddChatItem added, the item's current
        /// bottom plus ChatItemBlank.
        /// </summary>
        private void RemoveChatItem(ChatBubbleBase itemToRemove)
        {
            lock (this)
            {
                this.oChatList.Remove(itemToRemove);
                // The height is read after the item has been removed from the list. The item
                // object is still intact, so its bottom can be read.
                this.totalRenderHeight -= itemToRemove.GetBottom() + ChatStyle.ChatItemBlank;
                this.chatControl.SetRenderTotalHeight(this.totalRenderHeight);

                this.currentPage = null;
            }
        }
        #endregion

        #region Add Functions

        /// <summary>
        /// The new image bubble is built at the control's current width and appended at the end.
        /// </summary>
        public void AddChatItemImage(string messageID, string senderID, object image, Size imageSize, SelneVex.IProgressObserverable progressObserver = null)
        {
            bool isMyMessage = (senderID == this.localUserID);
            // A bubble is set to open automatically only in a group chat and only for messages
            // from others. The same rule appears in each Add method.
            bool willAutoOpen = this.isGroup && !isMyMessage;
            ProgressImageElement imageRow = new ProgressImageElement(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, messageID, senderID, isMyMessage, willAutoOpen, image, imageSize, progressObserver);
            this.AddChatItem(imageRow, null);
        }

        public void AddChatItemText(string messageID, string senderID, string text, ReferencedChatMessage referencedChatMessage = null)
        {
            bool isMyMessage = (senderID == this.localUserID);
            bool willAutoOpen = this.isGroup && !isMyMessage;
            TextEmotionMessage commonTextRow = new TextEmotionMessage(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, messageID, senderID, isMyMessage, willAutoOpen, text);
            this.AddChatItem(commonTextRow, null);

            // The quoted message becomes its own bubble below the text and is linked to it, so
            // recalling or removing the text also removes the quote.
            if (referencedChatMessage != null)
            {
                TextEmotionElement referenceRow = new TextEmotionElement(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, isMyMessage, referencedChatMessage);
                commonTextRow.SetChatData(referenceRow);
                this.AddChatItem(referenceRow, null);
            }
        }

        /// <summary>
        /// The new card bubble is appended. A left click on it later raises CardClicked with the
        /// card's click result.
        /// </summary>
        public void AddChatItemCard(string messageID, string senderID, string cardContent)
        {
            bool isMyMessage = (senderID == this.localUserID);
            bool willAutoOpen = this.isGroup && !isMyMessage;
            CardChatItem cardTextRow = new CardChatItem(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, messageID, senderID, isMyMessage, willAutoOpen, cardContent);
            this.AddChatItem(cardTextRow, null);
        }

        /// <summary>
        /// A left click on the snap bubble later raises SnapClicked with its message ID.
        /// </summary>
        public void AddChatItemSnap(string messageID, string senderID)
        {
            bool isMyMessage = (senderID == this.localUserID);
            bool willAutoOpen = this.isGroup && !isMyMessage;
            SnapElement snapRow = new SnapElement(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, messageID, senderID, isMyMessage, willAutoOpen);
            this.AddChatItem(snapRow, null);
        }

        /// <summary>
        /// System notices take no sender and no data provider, so their layout does not depend on
        /// who is local.
        /// </summary>
        public void AddChatItemSystemMessage(string text)
        {
            TextLabel systemMessageRow = new TextLabel(this.sysRender, this.chatControl.RenderSize.Width, text, null);
            this.AddChatItem(systemMessageRow, null);
        }

        /// <summary>
        /// Adds a time row, built from the given time, as an ordinary list item.
        /// </summary>
        public void AddChatItemTime(DateTime time)
        {
            ChatFeatureSwitches timeRow = new ChatFeatureSwitches(this.sysRender, this.chatControl.RenderSize.Width, time);
            this.AddChatItem(timeRow, null);
        }

        #endregion Add Functions

        #region File 

        /// <summary>
        /// Registers the bubble under its project ID before adding it to the list, so transfer
        /// events that arrive right afterwards can find it.
        /// </summary>
        public void AddChatItemFile(string messageID, string senderID, string projectID, string projectName, ulong totalSize)
        {
            bool isMyMessage = (senderID == this.localUserID);
            bool willAutoOpen = this.isGroup && !isMyMessage;
            FileMessageItem fileBox = new FileMessageItem(this.sysRender, this.renderDataProvider, this.chatControl.RenderSize.Width, messageID, senderID, isMyMessage, willAutoOpen, projectID, projectName, totalSize);
            // Button presses come back with a target string. Open and OpenFolder hand it to the
            // file operator, while the other actions treat it as a project ID.
            fileBox.AddButtonClickHandler(new CbGeneric<string, FileBoxButtonType>(fileBox_ButtonClicked));
            // The project ID is the key that every transfer handler uses for its lookup.
            this.fileBoxManager.Add(projectID, fileBox);

            this.AddChatItem(fileBox, null);
        }

        /// <summary>
        /// Each button type is handled by one branch and returns early. A missing operator or
        /// controller turns the press into no action.
        /// </summary>
        private void fileBox_ButtonClicked(string target, FileBoxButtonType buttonType)
        {
            if (buttonType == FileBoxButtonType.Open)
            {
                if (this.fileOperator != null)
                {
                    this.fileOperator.OpenFile(target);
                }
                return;
            }

            if (buttonType == FileBoxButtonType.OpenFolder)
            {
                if (this.fileOperator != null)
                {
                    this.fileOperator.OpenFolder(target);
                }
                return;
            }

            if (buttonType == FileBoxButtonType.Cancel)
            {
                if (this.fileController4Render != null)
                {
                    this.fileController4Render.CancelTransfering(target);
                }
                return;
            }

            // Accept first checks that the project exists, then asks the data provider for a save
            // path based on the project name, then starts the receive.
            if (buttonType == FileBoxButtonType.Accept)
            {
                if (this.fileController4Render == null)
                {
                    return;
                }

                // A project that the controller no longer knows is ignored, so no path prompt
                // appears for it.
                ITransferingProject project = this.fileController4Render.GetProject(target);
                if (project == null)
                {
                    return;
                }

                // The save location comes from the data provider. The controller gets it together
                // with the project ID.
                string savePath = this.renderDataProvider.GetFilePathToSave(project.ProjectName);
                this.fileController4Render.BeginReceiveFile(target, savePath);
                return;
            }

            if (buttonType == FileBoxButtonType.Reject)
            {
                if (this.fileController4Render != null)
                {
                    this.fileController4Render.RejectFile(target);
                }
            }
        }

        #endregion

        #region File Functions

        /// <summary>
        /// Builds a project description so the filter can judge the incoming request, then shows a
        /// bubble only for requests that pass the filter and come from this chat's peer.
        /// </summary>
        private void fileController4Render_FileRequestReceived(string applicationID, string remoteEndPointID, string file, ulong totalSize, ResumedProjectItem resumedItem, string comment)
        {
            ITransferingProject project = new TransferingProject()
            {
                ProjectID = applicationID,
                SenderID = remoteEndPointID,
                AccepterID = localUserID,
                Comment = comment,
                TotalSize= totalSize,
                IsSender = false,
                LocalSavePath = file,
            };

            // Requests that the filter rejects belong to other uses of the transfer channel and
            // get no bubble.
            if (this.applicationFilter(project) == false)
            {
                return;
            }

            // Requests from anyone other than the peer are dropped, so a chat window shows only
            // its own peer's requests.
            if (this.destUserID != remoteEndPointID)
            {
                return;
            }

            // A fresh GUID gives the bubble its own message ID, separate from the transfer's
            // project ID.
            Guid newRandomMsgID = Guid.NewGuid();
            string messageID = newRandomMsgID.ToString();

            this.AddChatItemFile(messageID, remoteEndPointID, applicationID, file, totalSize);
        }

        /// <summary>
        /// Adds a bubble for an outgoing request unless this project already has one, so a repeated
        /// event does not add a second bubble.
        /// </summary>
        private void fileController4Render_FileRequestSent(ITransferingProject project)
        {
            if (this.applicationFilter(project) == false)
            {
                return;
            }

            // The project ID lookup is the duplicate check.
            FileMessageItem existedFileBox = this.fileBoxManager.Get(project.ProjectID);
            if (existedFileBox != null)
            {
                return;
            }

            Guid newRandomMsgID = Guid.NewGuid();
            string messageID = newRandomMsgID.ToString();

            this.AddChatItemFile(messageID, project.Sender, project.ProjectID, project.ProjectName, project.TotalSize);
        }

        /// <summary>
        /// Each transfer-state handler looks up the bubble by project ID and does nothing when the
        /// project has no bubble in this chat.
        /// </summary>
        private void FileTransferingEvents_FileTransPaused(ITransferingProject project)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(project.ProjectID);
            if (fileBox != null)
            {
                fileBox.SetTransferState(FileTransState.Paused, EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15340));
            }
        }

        /// <summary>
        /// A resumed transfer returns the bubble to the transferring state and passes no message
        /// text.
        /// </summary>
        private void FileTransferingEvents_FileResumedTransStarted(ITransferingProject transProject)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(transProject.ProjectID);
            if (fileBox != null)
            {
                fileBox.SetTransferState(FileTransState.Trasnfering, null);
            }
        }

        /// <summary>
        /// Completion moves the bubble to its final state and passes no message text.
        /// </summary>
        private void fileController4Render_FileSendingCompleted(ITransferingProject transProject)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(transProject.ProjectID);
            if (fileBox != null)
            {
                fileBox.SetTransferState(FileTransState.Completed, null);
            }
        }

        /// <summary>
        /// The text shown for an interrupted transfer depends on the interruption type and on
        /// whether the local side is the sender.
        /// </summary>
        private void fileController4Render_FileTransDisruptted(ITransferingProject transProject, FileTransDisrupttedType disrupttedType)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(transProject.ProjectID);
            if (fileBox != null)
            {
                fileBox.SetTransferState(FileTransState.Disruptted, FileTransferingHelper.GetDescription4DisrupttedType(disrupttedType, transProject.IsSender));
            }
        }

        /// <summary>
        /// Progress events carry only the project ID and byte counts. The bubble is given the
        /// number of bytes transferred so far.
        /// </summary>
        private void fileController4Render_FileSendedProgress(string applicationID, ulong totalSize, ulong alreadytransedSize)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(applicationID);
            if (fileBox != null)
            {
                fileBox.ProgressStress((uint)alreadytransedSize);
            }
        }

        /// <summary>
        /// Marks the transfer as running once it starts. The bubble must already exist from the
        /// request events.
        /// </summary>
        private void fileController4Render_FileTransStarted(ITransferingProject project)
        {
            FileMessageItem fileBox = this.fileBoxManager.Get(project.ProjectID);
            if (fileBox == null)
            {
                return;
            }

            fileBox.SetTransferState(FileTransState.Trasnfering, null);
        }

        #endregion File Functions

        #region Recall & Remove

        /// <summary>
        /// Replaces a message with a notice at the same position. The notice names the local user
        /// with a fixed text and any other sender by the user name the provider gives. An unknown
        /// ID leaves the list unchanged.
        /// </summary>
        public void RecallChatMessage(string messageID)
        {
            lock (this)
            {
                // Only the first item with the given ID is found and replaced.
                int index = this.oChatList.FindIndex(x => x.MessageID == messageID);
                if (index < 0)
                    return;

                ChatBubbleBase item = this.oChatList[index];
                string senderName = item.GetSenderId() == this.localUserID ? EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15358) : this.renderDataProvider.GetUserName(item.GetSenderId());
                TextLabel systemMessageRow = new TextLabel(this.sysRender, this.chatControl.RenderSize.Width, senderName + EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(15364), null);
                // Inserting at the recalled item's index pushes that item down by one. Removing it
                // by reference then leaves the notice in its place.
                this.AddChatItem(systemMessageRow, index);

                // Removal is by reference, so the shifted index does not matter.
                this.RemoveChatItem(item);

                // A text bubble's linked quote bubble is removed too, so no quote is left behind.
                TextEmotionMessage textItem = item as TextEmotionMessage;
                if (textItem != null && textItem.GetChatData() != null)
                {
                    this.RemoveChatItem(textItem.GetChatData());
                }
            }
        }

        /// <summary>
        /// Removes the first item with the given ID and any quote bubble linked to it. An unknown
        /// ID changes nothing.
        /// </summary>
        public void RemoveChatMessage(string messageID)
        {
            lock (this)
            {
                ChatBubbleBase chatItem = this.oChatList.FirstOrDefault(x => x.MessageID == messageID);

                if (chatItem != null)
                {
                    this.RemoveChatItem(chatItem);
                }

                // When no item matched, the cast yields null, so the quote cleanup is skipped.
                TextEmotionMessage textItem = chatItem as TextEmotionMessage;
                if (textItem != null && textItem.GetChatData() != null)
                {
                    this.RemoveChatItem(textItem.GetChatData());
                }
            }
        }
        #endregion Recall & Remove
    }
}
