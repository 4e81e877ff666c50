/*
 * Draws a file-transfer card in a chat view and turns clicks on its link buttons into one callback
 * carrying the message ID, button kind, sender side and file name. The constructor fixes the card
 * size and icon, while the six buttons are built lazily in OnMainBodyChanged the first time the
 * file name measures wider than zero, and are repositioned on every later call. SetTransferState
 * and UpdateTransferProgress drive the state, progress bar and speed text, and UpdateButtons picks
 * which buttons show. Mouse handlers subtract the scroll offset before hit testing, since button
 * positions are kept unscrolled.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using SelneVex.Extensions.ChatRendering;
using ESBasic;
using ESBasic.Helpers;
using ResourceCipher;


namespace ChatFileTransfer {
    internal class FileChatItem : BaseChatItem {
        private FileTransState transState;
        /// <summary>
        /// Read by UpdateButtons: it hides the sender's turn-offline button and lets a receiver
        /// re-accept a cancelled or broken transfer.
        /// </summary>
        internal bool IsOffline;
        private bool offlineReceiveDisabled;
        private string fileName;
        private string displayFileName;
        private ulong fileSize;
        private string fileSizeText;
        private object fileIcon;
        private string stateText;
        private Size mainBodySize;
        private int progressBarTop;
        private List<LinkLabel> buttons;
        private LinkLabel openButton;
        private LinkLabel openFolderButton;
        private LinkLabel cancelButton;
        private LinkLabel acceptButton;
        private LinkLabel rejectButton;
        private LinkLabel turnOfflineButton;
        private bool expanded;
        /// <summary>
        /// Both times start at DateTime.MinValue, so the first progress update computes a speed and
        /// redraws at once.
        /// </summary>
        private DateTime lastSpeedTime;
        private DateTime lastRedrawTime;
        private ulong lastSpeedSize;
        private ulong transferredSize;
        private string speedText;

        /// <summary>
        /// Private, so handlers go through AddButtonClicked and RemoveButtonClicked.
        /// </summary>
        private event CbGeneric<string, FileBoxButtonType, bool, string> ButtonClicked;

        /// <summary>
        /// The card is 296x98 with the progress bar at y 65, below the icon, name and size.
        /// </summary>
        public FileChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, string fileName, ulong fileSize, FileTransState transState)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName) {
            this.fileName = fileName;
            this.fileSize = fileSize;
            this.fileSizeText = PublicHelper.GetSizeString(fileSize);
            this.transState = transState;
            // The extension is passed without its dot, and a name with no extension passes an
            // empty string.
            this.fileIcon = renderDataProvider.GetImageOfFileType(System.IO.Path.GetExtension(fileName).TrimStart('.'));
            this.mainBodySize = new Size(296, 98);
            this.progressBarTop = 65;
            this.buttons = new List<LinkLabel>();
        }

        /// <summary>
        /// false keeps a receiver from taking a cancelled or broken offline transfer.
        /// </summary>
        public void SetButtonEnable(bool enable) {
            // Takes effect only at the next UpdateButtons run, which happens in SetTransferState
            // or at first layout.
            offlineReceiveDisabled = !enable;
        }

        public void AddButtonClicked(CbGeneric<string, FileBoxButtonType, bool, string> handler) {
            ButtonClicked += handler;
        }

        public void RemoveButtonClicked(CbGeneric<string, FileBoxButtonType, bool, string> handler) {
            ButtonClicked -= handler;
        }

        public override ChatMessageType ChatMessageType {
            get {
                return ChatMessageType.File;
            }
        }

        public bool IsExpanded() {
            return expanded;
        }

        public void SetExpanded(bool value) {
            expanded = value;
        }

        private void UpdateButtons() {
            // Every call first resets all six buttons from the state alone, then the branches
            // below add to that. So the result never depends on earlier visibility.
            openButton.Visiable = transState == FileTransState.Completed;
            openFolderButton.Visiable = transState == FileTransState.Completed;
            cancelButton.Visiable = transState == FileTransState.Trasnfering;
            acceptButton.Visiable = false;
            rejectButton.Visiable = false;
            turnOfflineButton.Visiable = false;

            if (transState == FileTransState.NotStart) {
                if (IsMe) {
                    cancelButton.Visiable = true;
                    turnOfflineButton.Visiable = !IsOffline;
                    // For a sender this replaces any text passed to SetTransferState with a table
                    // string.
                    stateText = StringTable.nyHasm2uXY(16986);
                } else {
                    acceptButton.Visiable = true;
                    rejectButton.Visiable = true;
                }
            }

            if (transState == FileTransState.Cancelled || transState == FileTransState.Disruptted) {
                // The accept button comes back only for the receiver, only when offline receiving
                // is still allowed, the card is expanded and the transfer is offline. Its text is
                // swapped, which changes its position in OnMainBodyChanged.
                if (!IsMe && !offlineReceiveDisabled && IsExpanded() && IsOffline) {
                    acceptButton.Visiable = true;
                    acceptButton.Text = StringTable.nyHasm2uXY(17002);
                }
            }

            // This overrides every branch above, so reject never shows while this setting is
            // false.
            if (!RenderSettings.UseTtfResources) {
                rejectButton.Visiable = false;
            }
        }

        private void Button_Clicked(LinkLabel label) {
            if (ButtonClicked != null) {
                // The button kind comes from casting the label's Tag to FileBoxButtonType.
                ButtonClicked(MessageID, (FileBoxButtonType)label.Tag, IsMe, fileName);
            }
        }

        private void Button_NeedRedraw(LinkLabel label) {
            SpringNeedRedraw();
        }

        /// <summary>
        /// The card keeps its fixed size whatever the surface width.
        /// </summary>
        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged() {
            return mainBodySize;
        }

        protected override void OnMainBodyChanged(bool sizeChanged) {
            Size nameSize = basicRender.ComputeStringRenderSize(fileName, RenderSettings.TextFontSize);
            // Buttons are created once. While the name measures zero width, none are built,
            // displayFileName stays null and the card shows no buttons.
            if (buttons.Count == 0 && nameSize.Width > 0) {
                displayFileName = ChatRenderHelper.LimitText(basicRender, fileName, RenderSettings.IconSpacing, mainBodySize.Width - 110);

                openButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17014), FileBoxButtonType.Open, RenderSettings.IconSpacing);
                openFolderButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17022), FileBoxButtonType.OpenFolder, RenderSettings.IconSpacing);
                cancelButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17036), FileBoxButtonType.Cancel, RenderSettings.IconSpacing);
                acceptButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17044), FileBoxButtonType.Accept, RenderSettings.IconSpacing);
                rejectButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17052), FileBoxButtonType.Reject, RenderSettings.IconSpacing);
                turnOfflineButton = new LinkLabel(basicRender, StringTable.nyHasm2uXY(17060), FileBoxButtonType.TurnOffline, RenderSettings.IconSpacing);

                buttons.Add(openButton);
                buttons.Add(openFolderButton);
                buttons.Add(cancelButton);
                buttons.Add(acceptButton);
                buttons.Add(rejectButton);
                buttons.Add(turnOfflineButton);

                UpdateButtons();

                foreach (LinkLabel label in buttons) {
                    label.NeedRedraw += Button_NeedRedraw;
                    label.Clicked += Button_Clicked;
                }

                // This runs only at creation and overwrites any text SetTransferState set just
                // before for these two states.
                if (transState == FileTransState.Cancelled) {
                    stateText = StringTable.nyHasm2uXY(17074);
                }

                if (transState == FileTransState.Disruptted) {
                    stateText = StringTable.nyHasm2uXY(17084);
                }
            }

            if (buttons.Count > 0) {
                // Offsets from the right edge: with width 296, open sits at 186, open-folder at
                // 216 and cancel at 256. Open and turn-offline share 186, reject and open-folder
                // share 216, and cancel and accept share 256 when accept's text is short.
                // UpdateButtons never shows both buttons of any of these pairs at once.
                openButton.Position = new Point(MainBody.X + MainBody.Width - 110, MainBody.Y + 70);
                openFolderButton.Position = new Point(MainBody.X + MainBody.Width - 80, MainBody.Y + 70);
                cancelButton.Position = new Point(MainBody.X + MainBody.Width - 40, MainBody.Y + 70);
                // A text longer than two characters moves accept left, to 236 instead of 256 on a
                // 296-wide card.
                int acceptOffset = acceptButton.Text.Length > 2 ? 60 : 40;
                acceptButton.Position = new Point(MainBody.X + MainBody.Width - acceptOffset, MainBody.Y + 70);
                rejectButton.Position = new Point(MainBody.X + MainBody.Width - 80, MainBody.Y + 70);
                turnOfflineButton.Position = new Point(MainBody.X + MainBody.Width - 110, MainBody.Y + 70);
            }
        }

        public override void Render(ISysRender render, int offsetY) {
            base.Render(render, offsetY);

            Rectangle bounds = new Rectangle(MainBody.X, MainBody.Y + offsetY, MainBody.Width, MainBody.Height);
            int barWidth = bounds.Width - 2;
            // The bar is 2 pixels tall while transferring and a 1-pixel track otherwise.
            int barHeight = transState == FileTransState.Trasnfering ? 2 : 1;

            render.FillRectangle(RenderSettings.ButtonBackColor, bounds);
            render.FillRectangle(RenderSettings.ContentBackColor, new Rectangle(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2));
            // The full-width track is drawn first, and the filled part is drawn over it after the
            // buttons.
            render.FillRectangle(RenderSettings.ScrollBarColor, new Rectangle(bounds.X + 1, bounds.Y + progressBarTop, barWidth, barHeight));
            render.DrawImage(fileIcon, new Rectangle(bounds.X + 13, bounds.Y + 7, 42, 50));
            render.DrawString(RenderSettings.ContentTextColor, new Point(bounds.X + 60, bounds.Y + 12), displayFileName, RenderSettings.IconSpacing, 0, null);
            render.DrawString(RenderSettings.LinkColor, new Point(bounds.X + 60, bounds.Y + 12 + 20), fileSizeText, RenderSettings.IconSpacing, 0, null);

            foreach (LinkLabel label in buttons) {
                label.Render(render, offsetY);
            }

            if (transState == FileTransState.Trasnfering) {
                // The bar is 294 pixels wide on a 296-wide card. With 50 of 200 bytes done the
                // fill is 294*50/200 = 73 pixels, and a zero-size file shows a full bar.
                int doneWidth = fileSize == 0 ? barWidth : (int)((ulong)(barWidth * (long)transferredSize) / fileSize);
                render.FillRectangle(RenderSettings.OnlineColor, new Rectangle(bounds.X + 1, bounds.Y + progressBarTop, doneWidth, barHeight));
                render.DrawString(RenderSettings.ActiveLinkColor, new Point(bounds.X + 14, bounds.Y + 70), speedText, RenderSettings.IconSpacing, 0, null);
            }

            // A paused card keeps the last transferred size, because progress updates are ignored
            // outside Trasnfering, and it shows stateText in place of the speed.
            if (transState == FileTransState.Paused) {
                int doneWidth = fileSize == 0 ? barWidth : (int)((ulong)(barWidth * (long)transferredSize) / fileSize);
                render.FillRectangle(RenderSettings.OnlineColor, new Rectangle(bounds.X + 1, bounds.Y + progressBarTop, doneWidth, barHeight));
                render.DrawString(RenderSettings.CaptionColor, new Point(bounds.X + 14, bounds.Y + 70), stateText, RenderSettings.IconSpacing, 0, null);
            }

            if (transState == FileTransState.NotStart || transState == FileTransState.Disruptted || transState == FileTransState.Cancelled) {
                if (!string.IsNullOrEmpty(stateText)) {
                    render.DrawString(RenderSettings.CaptionColor, new Point(bounds.X + 14, bounds.Y + 70), stateText, RenderSettings.IconSpacing, 0, null);
                }
            }
        }

        public override void OnMouseLeave() {
            foreach (LinkLabel label in buttons) {
                label.SetMouseOn(false);
            }
        }

        public override void OnMouseMove(int offsetY, Point location) {
            // Render adds offsetY to the button positions, so the mouse point is moved back into
            // unscrolled coordinates to compare with them.
            Point point = new Point(location.X, location.Y - offsetY);
            foreach (LinkLabel label in buttons) {
                // Hover is updated for hidden buttons too. Only OnMouseDown checks visibility.
                label.SetMouseOn(label.Contains(point));
            }
        }

        public override bool OnMouseDown(bool leftButton, int offsetY, Point location) {
            Point point = new Point(location.X, location.Y - offsetY);
            foreach (LinkLabel label in buttons) {
                // The first visible button under the point wins, and returning true reports that
                // the click was consumed.
                if (label.Visiable && label.Contains(point)) {
                    label.MouseClick();
                    return true;
                }
            }
            return false;
        }

        public void SetTransferState(FileTransState state, string text) {
            transState = state;
            stateText = text;
            // openButton is null until first layout, and UpdateButtons would dereference it.
            // OnMainBodyChanged may then build the buttons and run UpdateButtons itself.
            if (openButton != null) {
                UpdateButtons();
            }
            OnMainBodyChanged(true);
            SpringNeedRedraw();
        }

        public void UpdateTransferProgress(ulong transferred) {
            // Sizes reported outside the transferring state are dropped.
            if (transState != FileTransState.Trasnfering) {
                return;
            }

            // A smaller size than the last sample means the count restarted. Resetting the
            // baseline keeps the unsigned subtraction below from wrapping.
            if (transferred < lastSpeedSize) {
                lastSpeedSize = transferred;
                lastSpeedTime = DateTime.Now;
            }

            transferredSize = transferred;

            // The speed is the bytes gained since the last sample, not divided by the elapsed
            // time. For the first sample the baseline is 0, so the whole transferred size is
            // shown.
            if ((DateTime.Now - lastSpeedTime).TotalSeconds >= 1) {
                speedText = PublicHelper.GetSizeString(transferredSize - lastSpeedSize) + StringTable.nyHasm2uXY(17096);
                lastSpeedTime = DateTime.Now;
                lastSpeedSize = transferredSize;
            }

            // Redraw requests are limited to one per 0.2 seconds, however often progress arrives.
            if ((DateTime.Now - lastRedrawTime).TotalSeconds >= 0.2) {
                lastRedrawTime = DateTime.Now;
                SpringNeedRedraw();
            }
        }
    }
}
