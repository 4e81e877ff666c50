/*
 * Lays out and draws one chat message row: an avatar, an optional speaker name, a bubble area and
 * a small triangular tail, placed on the right for outgoing messages and on the left for incoming
 * ones. Initialize or SetWidth runs UpdateLayout, which derives the positions from the row width
 * and ChatStyling.ChatStyle metrics and then tells subclasses through OnLayoutUpdated. Positions
 * are kept relative to the row's top, and Render, Contains and DrawSendFailedIcon add or subtract
 * a vertical offsetY from the caller. Subclasses set the bubble size through GetDefaultSize and
 * can reuse the rounded-rectangle and failure-icon helpers, and listeners added with
 * AddUpdatedHandler are called by RaiseUpdated.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

using SelneVex.Extensions.ChatRendering;

namespace ChatBubbles
{
	internal class ChatMessageBubble : ChatBubbleBase
	{
		#region 字段

		/// <summary>
		/// Stays false for every layout done before Initialize finishes, so OnLayoutUpdated
		/// receives false on the first pass and true on later width changes.
		/// </summary>
		private bool initialized;
		protected IRender Renderer;
		protected IRenderDataProvider DataProvider;

		private string messageID;

		private string senderID;
		public string GetSenderId() => senderID;

		private bool isOutgoing;

		private bool showSpeakerName;

		private Point headImageLocation;

		private Point speakerNameLocation;

		// 消息气泡左上角的位置
		private Point bubbleLocation;
		public Point GetTailPosition() => bubbleLocation;

		// 消息气泡的宽度
		private int contentWidth;

		// 整个消息区域的宽度
		private int totalWidth;

		/// <summary>
		/// The tail triangle: the tip pointing toward the avatar, then two base corners 12 pixels
		/// apart vertically.
		/// </summary>
		private Point[] tailPoints;

		// 消息气泡的区域
		private Rectangle bounds;
		/// <summary>
		/// Y is relative to the row top; callers add offsetY when drawing.
		/// </summary>
		protected Rectangle GetBounds()
        {
            return bounds;
        }

		#endregion // 结束 "字段"
		#region 属性

		public string MessageID
		{
            get
            {
                return messageID;
            }
		}

		/// <summary>
		/// Bottom edge in row coordinates, without any scroll offset; for a default 100x100 bubble
		/// at Y 0 this is 100.
		/// </summary>
		public int GetBottom()
        {
            return bounds.Y + bounds.Height;
        }

		public int GetContentWidth() => contentWidth;
		public bool IsOutgoing() => isOutgoing;
		public Point[] GetTailPoints() => tailPoints;

		#endregion // 结束 "属性"
		#region 公共方法

		/// <summary>
		/// The flag is set after UpdateLayout, so the layout hook sees false on this pass.
		/// </summary>
		public void Initialize()
        {
            UpdateLayout();
            initialized = true;
        }

		/// <summary>
		/// Reflows everything; a width of zero or less falls back to 400 inside UpdateLayout.
		/// </summary>
		public void SetWidth(int width)
        {
            totalWidth = width;
            UpdateLayout();
        }

		/// <summary>
		/// Size of the bubble rectangle; subclasses override it to fit their content, and
		/// UpdateLayout reads it on each pass.
		/// </summary>
		protected virtual Size GetDefaultSize()
        {
            return new Size(100, 100);
        }

		protected virtual void OnLayoutUpdated(bool isInitialized)
        {
        }

		/// <summary>
		/// Subclasses report their own kind; the base reports None.
		/// </summary>
		public virtual ChatMessageType MessageType()
        {
            return ChatMessageType.None;
        }

		/// <summary>
		/// offsetY is the row's vertical position on screen, so subtracting it turns a screen point
		/// into row coordinates: with offsetY 200 a point at Y 250 is tested at Y 50.
		/// </summary>
		public bool Contains(int offsetY, Point point)
        {
            Point location = new Point(point.X, point.Y - offsetY);
            {
                return bounds.Contains(location);
            }
        }

		#endregion // 结束 "公共方法"
		#region 私有方法

		private void UpdateLayout()
        {
            // Gap in pixels between avatar and bubble; it is also subtracted twice from the
            // content width.
            int num = 12;
            bool flag = totalWidth <= 0;
            if (flag)
            {
                totalWidth = 400;
            }
            {
                // Content width is what remains after item spacing, the button height, two avatar
                // widths and two 12-pixel gaps, so a 400 width loses those metrics plus 24.
                contentWidth = totalWidth - ChatStyling.ChatStyle.ItemSpacing
                                               - ChatStyling.ChatStyle.ButtonHeight
                                               - ChatStyling.ChatStyle.HeadImageSize.Width * 2
                                               - num * 2;
            }
            bool flag2 = isOutgoing;
            if (flag2)
            {
                // 头像和气泡靠右边
                headImageLocation = new Point(totalWidth - ChatStyling.ChatStyle.ButtonHeight
                                                  - ChatStyling.ChatStyle.HeadImageSize.Width, 0);
                // The bubble area ends 12 pixels left of the avatar and spans contentWidth pixels
                // leftward.
                bubbleLocation = new Point(headImageLocation.X - contentWidth - num, 0);
                tailPoints = new Point[]
                    {
                        new Point(headImageLocation.X - 6, 18),
                        new Point(headImageLocation.X - 13, 12),
                        new Point(headImageLocation.X - 13, 24)
                    };
            }
            else
            {
                // 头像和气泡靠左边
                if (showSpeakerName)
                {
                    // With a name line, the avatar drops 4 pixels and the bubble and tail move
                    // down by 20 and 16 pixels, so the name sits above the bubble at Y 0.
                    headImageLocation = new Point(ChatStyling.ChatStyle.ItemSpacing, 4);
                    speakerNameLocation = new Point(ChatStyling.ChatStyle.ItemSpacing + ChatStyling.ChatStyle.HeadImageSize.Width + num, 0);
                    int x = headImageLocation.X + ChatStyling.ChatStyle.HeadImageSize.Width + num;
                    bubbleLocation = new Point(x, 20);
                    tailPoints = new Point[]
                        {
                            new Point(x - 8, 34),
                            new Point(x + 1, 28),
                            new Point(x + 1, 40)
                        };
                }
                else
                {
                    headImageLocation = new Point(ChatStyling.ChatStyle.ItemSpacing, 0);
                    int x = headImageLocation.X + ChatStyling.ChatStyle.HeadImageSize.Width + num;
                    bubbleLocation = new Point(x, 0);
                    tailPoints = new Point[]
                        {
                            new Point(x - 8, 18),
                            new Point(x + 1, 12),
                            new Point(x + 1, 24)
                        };
                }
            }
            // The bubble rectangle takes its size from the subclass, not from contentWidth, so a
            // bubble can be narrower than the available area.
            Size size = GetDefaultSize();
            // 设置消息气泡左上角的坐标
            Point location = GetTailPosition();
            {
                // Outgoing bounds are right-aligned inside the content area, with the right edge
                // at bubble X plus contentWidth, so a narrow bubble stays next to the avatar;
                // incoming bounds start at bubble X.
                bool flag3 = IsOutgoing();
                if (flag3)
                {
                    location = new Point(GetTailPosition().X + GetContentWidth() - size.Width, GetTailPosition().Y);
                }
            }
            bounds = new Rectangle(location, size);
            // 消息体的大小变化后
            OnLayoutUpdated(initialized);
        }

		public virtual void Render(ISysRender render, int offsetY)
        {
            // Only incoming messages with showSpeakerName set draw a name; everything is shifted
            // down by offsetY at draw time.
            bool showName = !isOutgoing && showSpeakerName;
            if (showName)
            {
                Point point = new Point(speakerNameLocation.X, speakerNameLocation.Y + offsetY);
                string speakerDisplayName = DataProvider.GetSpeakerDisplayName(senderID);
                render.DrawString(ChatStyling.ChatStyle.SubtleTextColor, point, speakerDisplayName, 12, 0);
            }
            Rectangle destRect = new Rectangle(headImageLocation.X, headImageLocation.Y + offsetY, ChatStyling.ChatStyle.HeadImageSize.Width, ChatStyling.ChatStyle.HeadImageSize.Height);
            render.DrawImage(DataProvider.GetUserHeadImage(senderID), destRect);
        }

		/// <summary>
		/// Builds a rounded rectangle from three rectangles and four ellipses. A radius of zero or
		/// less draws a plain rectangle, and a radius above half the shorter side is clamped, so a
		/// 100x30 rectangle with radius 20 uses 15.
		/// </summary>
		protected void FillRoundedRectangle(ISysRender render, Color color, Rectangle rect, int radius)
        {
            if (radius <= 0)
            {
                render.FillRectangle(color, rect);
                return;
            }
            int num = (rect.Width > rect.Height) ? rect.Height : rect.Width;
            if (radius > num / 2)
            {
                radius = num / 2;
            }
            int y = rect.Y;
            int x = rect.X;
            // The middle band spans the full width between the corner rows, and the top and bottom
            // bands are inset by radius and radius+1 tall, so each overlaps the middle band by one
            // pixel and leaves no gap.
            render.FillRectangle(color, new Rectangle(new Point(x, y + radius), new Size(rect.Width, rect.Height - 2 * radius)));
            render.FillRectangle(color, new Rectangle(new Point(x + radius, y), new Size(rect.Width - 2 * radius, radius + 1)));
            render.FillRectangle(color, new Rectangle(new Point(x + radius, y + rect.Height - radius - 1), new Size(rect.Width - 2 * radius, radius + 1)));
            // Ellipses placed at points inset by radius from each corner round off the four
            // corners.
            render.FillEllipse(color, new Point(x + radius, y + radius), radius, radius);
            render.FillEllipse(color, new Point(x + radius, y + rect.Height - radius), radius, radius);
            render.FillEllipse(color, new Point(x + rect.Width - radius, y + radius), radius, radius);
            render.FillEllipse(color, new Point(x + rect.Width - radius, y + rect.Height - radius), radius, radius);
        }

		/// <summary>
		/// Does nothing when the data provider has no failure image. The icon is a FontSizeLarge
		/// square aligned with the bubble top, 2 pixels outside the bubble's left edge for outgoing
		/// messages or its right edge for incoming ones.
		/// </summary>
		protected void DrawSendFailedIcon(ISysRender render, int offsetY)
        {
            var imageOfSendFailed = DataProvider.GetImageOfSendFailed();
            if (imageOfSendFailed == null)
            {
                return;
            }
            // 发送方的消息，图标画在气泡左侧
            Rectangle rect = GetBounds();
            int x = rect.X - ChatStyling.ChatStyle.FontSizeLarge - 2;
            if (!IsOutgoing())
            {
                // 接收方的消息，图标画在气泡右侧
                rect = GetBounds();
                x = rect.X + rect.Width + 2;
            }
            rect = GetBounds();
            Rectangle destRect = new Rectangle(x, rect.Y + offsetY, ChatStyling.ChatStyle.FontSizeLarge, ChatStyling.ChatStyle.FontSizeLarge);
            render.DrawImage(imageOfSendFailed, destRect);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Action<ChatBubbleBase> updated;

        /// <summary>
        /// Pointer and activation hooks do nothing here; subclasses override the ones they need.
        /// </summary>
        public virtual void OnPointerInput(bool isDown, int offsetY, Point point)
        {
        }

		public virtual void OnActivated()
        {
        }

		public virtual void OnDeactivated()
        {
        }

		public virtual void OnPointerMoved(int offsetY, Point point)
        {
        }

		/// <summary>
		/// Lock-free subscribe: combines the handler with the value read and stores the result only
		/// if the field still holds that value; otherwise it retries with the newer value, so adds
		/// from several threads are not lost.
		/// </summary>
		public void AddUpdatedHandler(Action<ChatBubbleBase> handler)
        {
            Action<ChatBubbleBase> current = updated;
            Action<ChatBubbleBase> previous;
            do
            {
                previous = current;
                Action<ChatBubbleBase> combined = (Action<ChatBubbleBase>)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref updated, combined, previous);
            }
            while (current != previous);
        }

		/// <summary>
		/// Same compare-and-swap loop as AddUpdatedHandler; removing a handler that is not
		/// subscribed leaves the list unchanged.
		/// </summary>
		public void RemoveUpdatedHandler(Action<ChatBubbleBase> handler)
        {
            Action<ChatBubbleBase> current = updated;
            Action<ChatBubbleBase> previous;
            do
            {
                previous = current;
                Action<ChatBubbleBase> remaining = (Action<ChatBubbleBase>)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref updated, remaining, previous);
            }
            while (current != previous);
        }

		/// <summary>
		/// Calls every subscribed handler with this bubble as the argument; with no subscribers
		/// nothing happens.
		/// </summary>
		protected void RaiseUpdated()
        {
            if (updated != null)
            {
                updated(this);
            }
        }

		#endregion // 结束 "私有方法"
	}
}
