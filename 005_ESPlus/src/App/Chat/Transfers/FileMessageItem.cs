/*
 * Draws a file-transfer card inside a chat bubble and turns pointer input on its buttons into
 * callbacks. The card shows an icon, a name, a size, a progress bar and a status line. The current
 * transfer state decides which buttons are visible and what Render draws under the bar.
 * SetTransferState changes the state and its text. SetTransedLength feeds in progress, refreshes
 * the speed once per second and throttles redraws. Clicks on a visible button reach the subscribed
 * handlers with the file id and that button's tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SelneVex.Extensions.ChatRendering;
using EmbeddedTextCodec;
using ChatBubbles;
using ChatBubbles2;
using ChatStyling;
using ESBasic;
using ESBasic.Helpers;

namespace App.Chat.Transfers
{
    class FileMessageItem : ChatMessageBubble
    {
        #region FileBoxButtonClicked
        /// <summary>
        /// Multicast delegate that stays null until a handler is added, so OnButtonClicked checks
        /// it before invoking.
        /// </summary>
        private CbGeneric<string, FileBoxButtonType> fileBoxButtonClicked;

        public void AddButtonClickHandler(CbGeneric<string, FileBoxButtonType> handler)
        {
            fileBoxButtonClicked += handler;
        }

        public void RemoveButtonClickHandler(CbGeneric<string, FileBoxButtonType> handler)
        {
            fileBoxButtonClicked -= handler;
        }
        #endregion
        FileTransState fileTransState;

        string fileID;
        string fileFullName;
        string fileName;
        ulong totalSize;
        string fileSize;
        object fileIcon;
        string leftString;
        Size preferSize;
        int tipOffSetY;

        List<ChatBubble> btns = new List<ChatBubble>();
        ChatBubble btnAccept;
        ChatBubble btnReject;
        ChatBubble btnPause;
        ChatBubble btnResume;
        ChatBubble btnCancel;


        /// <summary>
        /// Speed sampling state: fromTime starts the current window, lastLoadedSizeFromDisk is the
        /// byte count at that start, and showSpeedString keeps the last computed rate.
        /// </summary>
        DateTime fromTime;
        DateTime lastRefreshTime;
        ulong totalLoadedSize;
        ulong lastLoadedSizeFromDisk;
        string showSpeedString;


        public override ChatMessageType MessageType()
        {
            return ChatMessageType.File;
        }

        void CreateButtons()
        {
            btnAccept.SetVisible(fileTransState == FileTransState.Completed);
            btnReject.SetVisible(fileTransState == FileTransState.Completed);
            btnPause.SetVisible(fileTransState == FileTransState.Trasnfering);
            btnResume.SetVisible(false);
            btnCancel.SetVisible(false);

            // Only WaitAcceptOrReject gets visibility that depends on direction; every other state
            // keeps the visibility set just above.
            if (fileTransState != FileTransState.WaitAcceptOrReject)
            {
                return;
            }

            if (IsOutgoing())
            {
                btnPause.SetVisible(true);
                leftString = EmbeddedTextLoader.ReadEmbeddedString(15226);
            }
            else
            {
                btnResume.SetVisible(true);
                btnCancel.SetVisible(true);
            }
        }

        private void OnButtonClicked(ChatBubble button)
        {
            if (fileBoxButtonClicked != null)
            {
                // The button's tag is cast to FileBoxButtonType, so every clickable button must
                // carry a value of that enum as its tag.
                fileBoxButtonClicked(fileID, (FileBoxButtonType)button.GetTag());
            }
        }

        private void OnButtonPainting(ChatBubble button)
        {
            // A button repaint is passed on as a repaint of the whole item.
            RaiseUpdated();
        }

        #region 覆写
        protected override Size GetDefaultSize()
        {
            return preferSize;
        }

        protected override void OnLayoutUpdated(bool mainFontChanged)
        {
            //buttons
            btnAccept.SetLocation(new Point(GetBounds().X + GetBounds().Width - 110, GetBounds().Y + 70));
            // Buttons are anchored to the right edge, 70 px below the top. Pause shares its spot
            // with resume, and reject with cancel. CreateButtons never shows both buttons of a
            // pair at once.
            btnReject.SetLocation(new Point(GetBounds().X + GetBounds().Width - 80, GetBounds().Y + 70));
            btnPause.SetLocation(new Point(GetBounds().X + GetBounds().Width - 40, GetBounds().Y + 70));
            btnResume.SetLocation(new Point(GetBounds().X + GetBounds().Width - 40, GetBounds().Y + 70));
            btnCancel.SetLocation(new Point(GetBounds().X + GetBounds().Width - 80, GetBounds().Y + 70));
        }

        public override void Render(ISysRender g, int offsetY)
        {
            base.Render(g, offsetY);

            // The bounds are shifted by the scroll offset for drawing. Button locations are not
            // shifted, so the buttons get offsetY in Draw instead.
            Rectangle rect = new Rectangle(GetBounds().X, GetBounds().Y + offsetY, GetBounds().Width, GetBounds().Height);
            int barWidth = rect.Width - 2;
            // The progress track is 2 px thick while transferring and 1 px otherwise.
            int barHeight = fileTransState == FileTransState.Trasnfering ? 2 : 1;

            g.FillRectangle(ChatStyle.InputBackColor, rect);
            // The outer fill is followed by a fill inset by 1 px, which leaves a one-pixel border
            // in InputBackColor.
            g.FillRectangle(ChatStyle.ButtonTextColor, new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2));
            g.FillRectangle(ChatStyle.DisabledColor, new Rectangle(rect.X + 1, rect.Y + tipOffSetY, barWidth, barHeight));

            g.DrawImage(fileIcon, new Rectangle(rect.X + 13, rect.Y + 7, 42, 50));
            g.DrawString(ChatStyle.TitleTextColor, new Point(rect.X + 60, rect.Y + 12), fileName, ChatStyle.LineSpacing, 0);
            g.DrawString(ChatStyle.LinkColor, new Point(rect.X + 60, rect.Y + 12 + 20), fileSize, ChatStyle.LineSpacing, 0);

            foreach (ChatBubble btn in btns)
            {
                btn.Draw(g, offsetY);
            }

            if (fileTransState == FileTransState.Trasnfering)
            {
                // The width is scaled to the share of bytes loaded, and a zero total is guarded.
                // For example, barWidth 298, loaded 500 and total 1000 give 298*500/1000 = 149 px.
                int tranferingWidth = totalSize == 0 ? 0 : (int)((ulong)(barWidth * (long)totalLoadedSize) / totalSize);
                g.FillRectangle(ChatStyle.OnlineColor, new Rectangle(rect.X + 1, rect.Y + tipOffSetY, tranferingWidth, barHeight));
                g.DrawString(ChatStyle.SelfBubbleColor, new Point(rect.X + 14, rect.Y + 70), showSpeedString, 12, 0);
            }

            if (fileTransState == FileTransState.Paused)
            {
                int tranferingWidth = totalSize == 0 ? 0 : (int)((ulong)(barWidth * (long)totalLoadedSize) / totalSize);
                g.FillRectangle(ChatStyle.OnlineColor, new Rectangle(rect.X + 1, rect.Y + tipOffSetY, tranferingWidth, barHeight));
                // While paused, the bar keeps its progress and leftString replaces the speed text.
                g.DrawString(ChatStyle.PlaceholderColor, new Point(rect.X + 14, rect.Y + 70), leftString, 12, 0);
            }

            // In these end states only the status text is drawn, and only when one was supplied.
            if (fileTransState == FileTransState.Reject ||
                    fileTransState == FileTransState.Disruptted ||
                    fileTransState == FileTransState.Cancelled)
            {
                if (!string.IsNullOrEmpty(leftString))
                {
                    //绘制提示消息
                    g.DrawString(ChatStyle.PlaceholderColor, new Point(rect.X + 14, rect.Y + 70), leftString, 12, 0);
                }
            }
        }

        public override void OnDeactivated()
        {
            foreach (ChatBubble btn in btns)
            {
                btn.SetSelected(false);
            }
        }

        /// <param name="offsetY"></param>
        /// <param name="point"></param>
        public override void OnPointerMoved(int offsetY, Point point)
        {
            // The pointer is converted back to unshifted item coordinates so it matches the button
            // locations set in OnLayoutUpdated.
            var point0 = new Point(point.X, point.Y - offsetY);
            foreach (ChatBubble btn in btns)
            {
                // Each button updates its selection, so moving off a button clears its highlight.
                bool inButton = btn.HitTest(point0);
                btn.SetSelected(inButton);
            }
        }

        /// <param name="point"></param>
        public override void OnPointerInput(bool isRight, int offsetY,  Point point)
        {
            var point0 = new Point(point.X, point.Y - offsetY);
            foreach (ChatBubble btn in btns)
            {
                // The first visible button hit wins. The return makes sure one click invokes the
                // handlers only once.
                if (btn.GetVisible() && btn.HitTest(point0))
                {
                    OnButtonClicked(btn);
                    btn.RaisePainting();
                    return;
                }
            }
        }
        #endregion

        #region 自己的API

        public void SetTransferState(FileTransState state, string content)
        {
            fileTransState = state;
            // The text is replaced before CreateButtons runs, so for an outgoing transfer waiting
            // on accept or reject, CreateButtons overwrites it with its own string.
            leftString = content;
            CreateButtons();
            RaiseUpdated();
        }

        /// <summary>
        /// 内部使用
        /// </summary>
        /// <param name="length"></param>
        public void SetTransedLength(ulong length)
        {
            // The first progress report after another state switches to transferring, which clears
            // leftString through SetTransferState.
            if (fileTransState != FileTransState.Trasnfering)
            {
                SetTransferState(FileTransState.Trasnfering, null);
            }

            totalLoadedSize = length;

            var passed = DateTime.Now - this.fromTime;
            // About once per second the bytes gained since the last sample are formatted and
            // suffixed "/S". The count is not divided by the real elapsed time. For example,
            // 2,000,000 bytes moving to 3,500,000 formats 1,500,000 bytes.
            if (passed.TotalSeconds >= 1)
            {
                this.showSpeedString = ESBasic.Helpers.PublicHelper.GetSizeString(totalLoadedSize - lastLoadedSizeFromDisk) + "/S";
                this.fromTime = DateTime.Now;
                lastLoadedSizeFromDisk = totalLoadedSize;
            }

            var sinceRefresh = DateTime.Now - this.lastRefreshTime;
            // Redraws are throttled to one per 0.2 s. totalLoadedSize is still stored, so the next
            // redraw that gets through shows the latest progress.
            if (sinceRefresh.TotalSeconds < 0.2)
            {
                return;
            }

            this.lastRefreshTime = DateTime.Now;
            RaiseUpdated();
        }
        #endregion

    }
}
