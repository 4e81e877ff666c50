/*
 * Lays out and draws one chat-message row: a head image, an optional speaker name, a bubble
 * triangle and a message body whose size comes from a subclass. The constructor only stores its
 * arguments. Initialize, and later ChangeSurfaceRenderWidth, run UpdateYRelativeValue, which works
 * out every position from the surface width, asks the subclass for the body size through
 * ReComputeMainBodyOnRenderSurfaceSizeChanged, then notifies it through OnMainBodyChanged. Layout
 * points are relative to the item's own top; Render, the hit tests and the send-failed icon add or
 * subtract the startY the caller passes. Mouse hooks, Reset and Dispose are empty virtuals for
 * subclasses to fill.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace SelneVex.Extensions.ChatRendering
{
    public class BaseChatItem : IChatItem, IDisposable
    {
        /// <summary>
        /// Stays false during the first layout pass, so OnMainBodyChanged gets false from
        /// Initialize and true on any later width change.
        /// </summary>
        private bool inited = false; //是否被初始化过
        protected IRender basicRender; //基础View渲染层对象的引用，方便访问View渲染层的属性、资源  
        protected IRenderDataProvider renderDataProvider; //渲染数据的提供者
        string messageid; //消息ID
        string speakerID;
        /// <summary>
        /// 是否由我发送
        /// </summary>
        bool isMe;
        /// <summary>
        /// Filled from the showSpeakerName argument; for an item not sent by me it moves the bubble
        /// down to make room for the name, and Render draws the name.
        /// </summary>
        bool showTriangle;
        Point headImgPosition; //头像位置
        Point contentBackgroundPosition; //气泡背景图
        Point visualNamePosition;  //姓名显示位置
        int displayItemMaxWidth; //显示区域的最大宽度
        int messageBodyMaxWidth; //聊天正文区域的最大宽度
        /// <summary>
        /// Three points of the bubble pointer, a tip and two base corners; null until Initialize
        /// runs.
        /// </summary>
        Point[] arr;//小三角形   
        /// <summary>
        /// 头像矩形区域，相对位置
        /// </summary>
        Rectangle headImageRectangle;
        /// <summary>
        /// 聊天正文的矩形区域
        /// </summary>
        Rectangle mainBody;

        /// <summary>
        /// Only keeps the arguments; the layout is computed by Initialize, after the subclass has
        /// set its own fields.
        /// </summary>
        public BaseChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName)
        {
            this.basicRender = basicRender;
            this.renderDataProvider = renderDataProvider;
            this.displayItemMaxWidth = surfaceWidth;
            this.messageid = messageID;
            this.speakerID = speakerID;
            this.isMe = isMe;
            this.showTriangle = showSpeakerName;
        }

        /// <summary>
        /// Relative to the item top and empty until Initialize, so subclasses should read it only
        /// after layout.
        /// </summary>
        protected Rectangle MainBody
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.mainBody; }
        }

        /// <summary>
        /// The base reports None; subclasses override it with their own type.
        /// </summary>
        public virtual ChatMessageType ChatMessageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ChatMessageType.None; }
        }

        /// <summary>
        /// Length of the gap left below this item before the next one; the base uses
        /// RenderSettings.MinFontSize and subclasses may override it.
        /// </summary>
        public virtual int NextItemSpaceLength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return RenderSettings.MinFontSize; }
        }

        /// <summary>
        /// 指定Graphics上绘制的消息正文是否包含指定的点（相对坐标）
        /// </summary>
        /// <param name="startY"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MessageMainBodyContains(int startY, Point pt)
        {
            // Moves the point from control space into item space: with startY 300, a click at (50,
            // 320) is tested as (50, 20).
            Point p = new Point(pt.X, pt.Y - startY);
            return this.mainBody.Contains(p);
        }

        /// <summary>
        /// 是否包含指定的点(绝对坐标)
        /// </summary>
        /// <param name="startY"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HeadImageContains(int startY, Point pt)
        {
            // Same startY shift as the body test, checked against the relative head rectangle
            // built in UpdateYRelativeValue.
            Point p = new Point(pt.X, pt.Y - startY);
            return this.headImageRectangle.Contains(p);
        }

        /// <summary>
        /// 需要重绘
        /// </summary>
        public event Action<IChatItem> NeedRedraw;

        /// <summary>
        /// Subclasses call this when their content changes; nothing happens when no handler is
        /// attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SpringNeedRedraw()
        {
            if (this.NeedRedraw != null)
            {
                this.NeedRedraw(this);
            }
        }

        /// <summary>
        /// 内容不涉及气泡小三角的背景区域的坐标
        /// </summary>
        public Point ContentBackgroundPosition
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.contentBackgroundPosition; }
        }

        /// <summary>
        /// 本Item在界面显示时的实际高度
        /// </summary>
        public int RenderHeight
        {
            // Measured from the item top to the bottom of the body, so it includes the 20 offset
            // when the name line is shown; it is 0 before Initialize.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return mainBody.Y + mainBody.Height; }
        }

        /// <summary>
        /// 消息的ID
        /// </summary>
        public string MessageID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.messageid; }
        }

        /// <summary>
        /// 聊天正文区域用于正文排版的最大宽度
        /// </summary>
        public int MainBodyMaxWidth
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.messageBodyMaxWidth; }
        }

        /// <summary>
        /// 本Item是否由我发送
        /// </summary>
        public bool IsMe
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.isMe; }
        }

        /// <summary>
        /// 气泡三角形坐标
        /// </summary>
        public Point[] Triangle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.arr; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            // Layout runs before inited is set, so the subclass sees OnMainBodyChanged(false) on
            // this pass; call it only once the subclass fields used to compute the body size are
            // ready.
            this.UpdateYRelativeValue();
            this.inited = true;
        }

        /// <summary>
        /// 重置对象的状态。注意，控件清空后，会再次初始化所有Item，所以调用该方法无法真正发挥重设的作用
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Reset()
        {

        }

        /// <summary>
        /// 在展示区宽度发生改变后，子类通过此方法自己调整所占区域的大小（但无法通知基类做内部更新）
        /// </summary>
        /// <returns>返回Item的正文区域的Size</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            // Size returned when a subclass gives none; the layout pass places whatever size comes
            // back.
            return new Size(100, 100);
        }

        /// <summary>
        /// 当正文体发生改变后，将引发此方法，子类可通过此方法通知View更新(比如说，聊天Form在接收到此通知后，会TogleFoot自己)
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnMainBodyChanged(bool initialized)
        {

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateYRelativeValue()
        {
            // Horizontal gap, subtracted twice from the body width and placed once between the
            // head image and the bubble.
            const int jiaojvMainBody = 12;

            // A width of zero or less, such as before the surface is sized, falls back to 400.
            if (this.displayItemMaxWidth <= 0)
            {
                this.displayItemMaxWidth = 400;
            }
            // The body width is what remains after the left margin, the line spacing, room for two
            // head images and two gaps; if those terms total 180, a 400 surface leaves 220. It is
            // not clamped, so a narrow surface can give zero or less.
            this.messageBodyMaxWidth = this.displayItemMaxWidth - RenderSettings.MaxLineWidth - RenderSettings.LineSpacing - RenderSettings.MediumEmotionSize.Width * 2 - jiaojvMainBody * 2;

            // For my own messages the head sits at the right edge and the bubble area ends one gap
            // to its left; the triangle tip at (headX-6, 18) points right toward the head, with
            // its base at headX-13 from y 12 to 24.
            if (this.isMe)
            {
                this.headImgPosition = new Point(this.displayItemMaxWidth - RenderSettings.LineSpacing - RenderSettings.MediumEmotionSize.Width, 0);
                int posX = this.headImgPosition.X - this.messageBodyMaxWidth - jiaojvMainBody;
                this.contentBackgroundPosition = new Point(posX, 0);
                this.arr = new Point[] { new Point(this.headImgPosition.X - 6, 18), new Point(this.headImgPosition.X - 13, 12), new Point(this.headImgPosition.X - 13, 24) };
            }
            else if (this.showTriangle)
            {
                // Others' messages with the name shown: the head is lowered by 4, the name goes at
                // the top beside it, and the bubble and triangle move down 20 (tip at y 34 instead
                // of 18) so the body starts below the name.
                this.headImgPosition = new Point(RenderSettings.MaxLineWidth, 4);
                this.visualNamePosition = new Point(RenderSettings.MaxLineWidth + RenderSettings.MediumEmotionSize.Width + jiaojvMainBody, 0);
                int posX = this.headImgPosition.X + RenderSettings.MediumEmotionSize.Width + jiaojvMainBody;
                this.contentBackgroundPosition = new Point(posX, 20);
                this.arr = new Point[] { new Point(posX - 8, 34), new Point(posX + 1, 28), new Point(posX + 1, 40) };
            }
            else
            {
                // Others' messages without a name use the same left layout from the top; the
                // triangle tip sits 8 left of the bubble and points toward the head.
                this.headImgPosition = new Point(RenderSettings.MaxLineWidth, 0);
                int posX = this.headImgPosition.X + RenderSettings.MediumEmotionSize.Width + jiaojvMainBody;
                this.contentBackgroundPosition = new Point(posX, 0);
                this.arr = new Point[] { new Point(posX - 8, 18), new Point(posX + 1, 12), new Point(posX + 1, 24) };
            }
            // Holds relative coordinates; HeadImageContains subtracts startY before testing
            // against it.
            this.headImageRectangle = new Rectangle(headImgPosition, RenderSettings.MediumEmotionSize);

            // The subclass size is asked for only after the positions and MainBodyMaxWidth are
            // set, so it can lay out against that width.
            Size mainBodySize = this.ReComputeMainBodyOnRenderSurfaceSizeChanged();

            Point displayPoint;//聊天内容和语音信息显示位置
            if (this.isMe)
            {
                // My messages are right-aligned in the body area: with MainBodyMaxWidth 200 and a
                // body 80 wide, the body starts 120 past the background X, so its right edge meets
                // the area edge nearest the head.
                displayPoint = new Point(ContentBackgroundPosition.X + MainBodyMaxWidth - mainBodySize.Width, ContentBackgroundPosition.Y);
            }
            else
            {
                displayPoint = ContentBackgroundPosition;
            }
            this.mainBody = new Rectangle(displayPoint, mainBodySize);
            // Gets false on the first pass from Initialize and true on later passes from
            // ChangeSurfaceRenderWidth.
            this.OnMainBodyChanged(this.inited);
        }

        /// <summary>
        /// 渲染图像
        /// </summary>
        /// <param name="sysRender"></param>
        /// <param name="startY"></param>  startY作用  先渲染的子级MainBody和HeadImage在整体控件中的位置
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Render(ISysRender sysRender, int startY)
        {
            if (!this.isMe && this.showTriangle)
            {
                // Only others' messages with the flag set draw the name, at size 12 in the
                // secondary color, shifted down by startY.
                string name = this.renderDataProvider.GetSpeakerDisplayName(this.speakerID);
                sysRender.DrawString(RenderSettings.SecondaryColor, new Point(this.visualNamePosition.X, this.visualNamePosition.Y + startY), name, 12, 0, null); //绘制名字
            }

            //绘制头像
            var headImageRect = new Rectangle(this.headImgPosition.X, this.headImgPosition.Y + startY, RenderSettings.MediumEmotionSize.Width, RenderSettings.MediumEmotionSize.Height);
            // The head image is drawn at its stored relative position plus startY; the message
            // body is left to subclass overrides of Render.
            sysRender.DrawImage(this.renderDataProvider.GetUserHeadImage(this.speakerID), headImageRect);
        }


        /// <summary>
        /// 绘制发送失败的图像，需要各子类继承调用
        /// </summary>
        /// <param name="mainGraphics"></param>
        /// <param name="startY"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DrawImageOfSendFailed(ISysRender sysRender, int startY)
        {
            object img = this.renderDataProvider.GetImageOfSendFailed();
            // Nothing is drawn when the provider returns no image.
            if (img != null)
            {
                // The square icon, TitleFontSize on each side, sits 2 left of the body for my
                // messages and 2 right of it for others, on the side away from the head.
                int x = this.isMe ? this.MainBody.X - RenderSettings.TitleFontSize - 2 : this.MainBody.X + this.MainBody.Width + 2;
                Rectangle rect = new Rectangle(x, MainBody.Y + startY, RenderSettings.TitleFontSize, RenderSettings.TitleFontSize);
                sysRender.DrawImage(img, rect);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void FillRectangle(ISysRender sysRender, Color backgroundBrush, Rectangle rect, int radiusLen)
        {
            // A radius of 0 or less draws a plain rectangle.
            if (radiusLen <= 0)
            {
                sysRender.FillRectangle(backgroundBrush, rect);
                return;
            }

            int len = rect.Width > rect.Height ? rect.Height : rect.Width;
            // The radius is capped at half the shorter side: a 50×20 rectangle asked for radius 15
            // gets 10.
            if (radiusLen > len / 2)
            {
                radiusLen = len / 2;
            }

            int y = rect.Y;
            int x = rect.X;

            // The rounded fill is built from a top strip, a bottom strip and a full-width middle
            // band, plus four corner circles. Each strip is radius+1 tall, so it overlaps the
            // middle band by one row. For 50×20 with radius 10, the strips are 30 wide and 11 tall
            // and the middle band is 50×0.
            Rectangle rect1 = new Rectangle(new Point(x + radiusLen, y), new Size(rect.Width - 2 * radiusLen, radiusLen + 1));
            sysRender.FillRectangle(backgroundBrush, rect1);

            Rectangle rect2 = new Rectangle(new Point(x + radiusLen, y + rect.Height - radiusLen - 1), new Size(rect.Width - 2 * radiusLen, radiusLen + 1));
            sysRender.FillRectangle(backgroundBrush, rect2);

            Rectangle rect3 = new Rectangle(new Point(x, y + radiusLen), new Size(rect.Width, rect.Height - 2 * radiusLen));
            sysRender.FillRectangle(backgroundBrush, rect3);

            // Each corner circle is centered one radius in from both edges, so its rim touches the
            // rectangle's sides.
            sysRender.FillEllipse(backgroundBrush, new Point(x + radiusLen, y + radiusLen), radiusLen, radiusLen);
            sysRender.FillEllipse(backgroundBrush, new Point(x + rect.Width - radiusLen, y + radiusLen), radiusLen, radiusLen);
            sysRender.FillEllipse(backgroundBrush, new Point(x + radiusLen, y + rect.Height - radiusLen), radiusLen, radiusLen);
            sysRender.FillEllipse(backgroundBrush, new Point(x + rect.Width - radiusLen, y + rect.Height - radiusLen), radiusLen, radiusLen);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DrawImage(ISysRender sysRender, object imgSource, Rectangle rectangle)
        {
            sysRender.DrawImage(imgSource, rectangle);
        }

        public string SpeakerID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.speakerID;
            }
        }

        /// <summary>
        /// 改变展示区的宽度
        /// </summary>
        /// <param name="width"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeSurfaceRenderWidth(int width)
        {
            // Stores the width and reruns the full layout, including the subclass size request and
            // OnMainBodyChanged, which gets true only if Initialize has already run.
            this.displayItemMaxWidth = width;
            this.UpdateYRelativeValue();
        }

        /// <summary>
        /// 处理鼠标左键、右键按下的事件。0级的Item默认响应右键菜单
        /// </summary>
        /// <param name="leftButton"></param>
        /// <param name="startY"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OnMouseDown(bool leftButton, int startY, Point p)
        {
            // The base item handles no clicks and returns false; overrides return their own
            // result.
            return false;
        }

        /// <summary>
        /// 处理鼠标左键松开的事件
        /// </summary>
        /// <param name="leftButton"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMouseUp(bool leftButton)
        {

        }

        /// <summary>
        /// （鼠标离开聊天区）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMouseLeave()
        {

        }

        /// <summary>
        /// 处理鼠标移动事件（注意：元素最好不采用非透明的Image对象，这样导致鼠标移动经过Image时，会有强烈的间隔感）
        /// </summary>
        /// <param name="p"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMouseMove(int startY, Point p)
        {

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {

        }
    }
}
