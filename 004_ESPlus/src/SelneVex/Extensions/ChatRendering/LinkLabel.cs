/*
 * Clickable text item for chat rendering. It measures its text through the supplied IRender to get
 * a hit rectangle. It reports hover changes through NeedRedraw and clicks through Clicked, and
 * draws itself through an ISysRender in the normal or hover link color. The caller sets Position
 * and Visiable, routes mouse movement to Contains and SetMouseOn, calls MouseClick on a click, and
 * calls Render when repainting.
 */
using System;
using System.Drawing;
using System.Linq;

namespace SelneVex.Extensions.ChatRendering
{
    public class LinkLabel
    {
        public object Tag { get; set; }
        private IRender render;

        public event Action<LinkLabel> Clicked;
        public event Action<LinkLabel> NeedRedraw;

        private string _text;
        public int fontSize;
        private Color normalColor;
        private Color mouseOnColor;
        private bool mouseOn;
        private Size _bounds;
        private Point _pos;
        private Rectangle _rect;

        public bool Visiable { get; set; }

        public LinkLabel(IRender render, string text, FileBoxButtonType tag, int fontSize)
        {
            this.render = render;
            this.Tag = tag;
            // Colors are copied from RenderSettings here, so later changes to those static
            // settings do not reach labels already built.
            this.normalColor = RenderSettings.LinkColor;
            this.mouseOnColor = RenderSettings.ActiveLinkColor;
            // fontSize first: setting Text measures with it.
            this.fontSize = fontSize;
            this.Text = text;
        }

        public string Text
        {
            get
            {
                return this._text;
            }
            set
            {
                this._text = value;
                Size size = this.render.ComputeStringRenderSize(this._text, this.fontSize);
                bool flag;
                // A measurement with zero width or height keeps the previous bounds; on the first
                // call these are empty, so Contains returns false for such a label.
                if (size.Width > 0)
                {
                    flag = size.Height > 0;
                }
                else
                {
                    flag = false;
                }
                if (flag)
                {
                    this._bounds = size;
                }
                this._rect = new Rectangle(this._pos, this._bounds);
            }
        }
        public Point Position
        {
            set
            {
                this._pos = value;
                this._rect = new Rectangle(this._pos, this._bounds);
            }
        }

        /// <summary>
        /// Tests against the stored rectangle, which leaves out the startY offset that Render adds,
        /// so the point must be in the same coordinates as Position.
        /// </summary>
        public bool Contains(Point pt)
        {
            return this._rect.Contains(pt);
        }

        public void SetMouseOn(bool on)
        {
            // Redraw is requested only on a change of state, so repeated hover calls with the same
            // value do nothing.
            bool flag = this.mouseOn == on;
            if (flag)
            {
                return;
            }
            this.mouseOn = on;
            bool flag2 = this.NeedRedraw != null;
            if (flag2)
            {
                this.NeedRedraw(this);
            }
        }

        public void MouseClick()
        {
            if (this.Clicked != null)
            {
                this.Clicked(this);
            }
        }

        public void Render(ISysRender sysRender, int startY)
        {
            // Visiable starts false, so a label draws nothing until the caller sets it.
            bool visiable = this.Visiable;
            if (!visiable)
            {
                return;
            }
            Color color = this.normalColor;
            if (this.mouseOn)
            {
                color = this.mouseOnColor;
            }
            Color textColor = color;
            Point p = new Point(this._pos.X, this._pos.Y + startY);
            sysRender.DrawString(textColor, p, this._text, this.fontSize, 0, null);
        }

        public override string ToString()
        {
            return this._text ?? "";
        }
    }
}
