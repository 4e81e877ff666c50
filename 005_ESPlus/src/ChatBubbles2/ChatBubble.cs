/*
 * Holds one chat text item with its position, selection and visibility state, and draws it through
 * an ISysRender. A caller places it with SetLocation, which also rebuilds the hit rectangle.
 * HitTest then finds it under a point, and SetSelected changes its state, notifying subscribers
 * only when the value really changes. Draw picks the normal or selected colour and shifts the text
 * vertically by the offset it is given, while the hit rectangle itself is never shifted.
 */
using SelneVex.Extensions.ChatRendering;
using System;
using System.Drawing;

namespace ChatBubbles2
{
    /// <summary>
    /// 聊天元素
    /// </summary>
    internal class ChatBubble
    {
        private object tag;
        private IRender render;
        private string text;
        public int FontSize;
        private Color normalTextColor;
        private Color selectedTextColor;
        private Point location;
        private Size size;
        private bool selected;
        private Rectangle rect;
        /// <summary>
        /// These are multicast delegates: the Add and Remove methods combine or detach handlers
        /// with += and -=, and a null delegate means there are no subscribers.
        /// </summary>
        private Action<ChatBubble> painting;
        private Action<ChatBubble> selectionChanged;
        /// <summary>
        /// Starts false as a bool default, so Draw outputs nothing until SetVisible(true) is
        /// called.
        /// </summary>
        private bool visible;

        public object GetTag()
        {
            return this.tag;
        }

        public void SetTag(object value)
        {
            this.tag = value;
        }

        public void AddPainting(Action<ChatBubble> handler)
        {
            this.painting += handler;
        }

        public void RemovePainting(Action<ChatBubble> handler)
        {
            this.painting -= handler;
        }

        /// <summary>
        /// 状态是否改变
        /// </summary>
        public void AddSelectionChanged(Action<ChatBubble> handler)
        {
            this.selectionChanged += handler;
        }

        public void RemoveSelectionChanged(Action<ChatBubble> handler)
        {
            this.selectionChanged -= handler;
        }

        public bool GetVisible()
        {
            return this.visible;
        }

        public void SetVisible(bool value)
        {
            this.visible = value;
        }

        /// <summary>
        /// 计算的坐标
        /// </summary>
        public void SetLocation(Point value)
        {
            this.location = value;
            // HitTest reads only this rectangle, so hit testing reflects location and size as they
            // stood at the latest SetLocation call.
            this.rect = new Rectangle(this.location, this.size);
        }

        /// <summary>
        /// 是否被点击到
        /// </summary>
        public bool HitTest(Point location)
        {
            // No yOffset is applied here, so the point must be in the same unshifted coordinates
            // that were passed to SetLocation.
            return this.rect.Contains(location);
        }

        /// <summary>
        /// 是否选中
        /// </summary>
        public void SetSelected(bool value)
        {
            // Repeated calls with the same value return early, so calling SetSelected(true) twice
            // raises selectionChanged only once.
            if (this.selected == value) return;
            this.selected = value;
            if (this.selectionChanged != null) this.selectionChanged(this);
        }

        public void RaisePainting()
        {
            if (this.painting != null)
            {
                this.painting(this);
            }
        }

        /// <summary>
        /// 绘制
        /// </summary>
        /// <param name="context"></param>
        /// <param name="yOffset"></param>
        public void Draw(ISysRender context, int yOffset)
        {
            if (!this.GetVisible()) return;
            var color = this.selected ? selectedTextColor : normalTextColor;
            // With location (10, 40) and yOffset -30, the text is drawn at (10, 10), while the hit
            // rectangle stays at (10, 40).
            context.DrawString(color, new Point(location.X, location.Y + yOffset), text, FontSize,0);
        }

        public override string ToString()
        {
            // Null text yields an empty string rather than null.
            return this.text ?? "";
        }
    }
}
