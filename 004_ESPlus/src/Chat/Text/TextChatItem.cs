/*
 * Draws a call-record message as a speech bubble. The bubble is a triangle and a background in the
 * speaker's colour, with text beside an audio-call or video-call icon that the constructor picks
 * once. ReComputeMainBodyOnRenderSurfaceSizeChanged stores textSize. Render needs that value to
 * place the icon after the text for IsMe messages.
 */
using System.Drawing;
using SelneVex.Extensions.ChatRendering;
using SelneVex;
using System.Runtime.CompilerServices;

namespace Chat.Text
{
    //媒体
    class TextChatItem : BaseChatItem
    {
        string text;
        /// <summary>
        /// Inner margin on each side of the text.
        /// </summary>
        int padding = 8;
        
        Size textSize;
        object icon;

        public TextChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, string text, bool isAudioCommunicate)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
        {
            this.text = text;
            this.icon = isAudioCommunicate ? renderDataProvider.GetImageOfAudioCall() : renderDataProvider.GetImageOfVideoCall();
        }

        public override ChatMessageType ChatMessageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ChatMessageType.Media;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            //自动尺寸控制
            textSize = basicRender.ComputeStringRenderSize(text, RenderSettings.TextFontSize, MainBodyMaxWidth);

            // The width reserves room for the icon beside the text: text of 100x20 with padding 8
            // gives a width of 116 plus the icon width, and a height of 36.
            return new Size(textSize.Width + 2 * padding + RenderSettings.TextEmotionSize.Width, textSize.Height + 2 * padding);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(ISysRender render, int Y)
        {
            base.Render(render, Y);

            Color backColor = RenderSettings.PickBackColor(this.IsMe);

            // Each triangle point is shifted down by Y, the same offset added to MainBody.
            render.FillTriangle(backColor,
                new Point(this.Triangle[0].X, this.Triangle[0].Y + Y),
                new Point(this.Triangle[1].X, this.Triangle[1].Y + Y),
                new Point(this.Triangle[2].X, this.Triangle[2].Y + Y));

            Rectangle MainBody = this.MainBody;
            Rectangle rect = new Rectangle(MainBody.X, MainBody.Y + Y, MainBody.Width, MainBody.Height);

            this.FillRectangle(render, backColor, rect, RenderSettings.EmotionPadding); //绘制背景

            int textOffsetX = 0;
            int iconOffsetX = 0;
            // For IsMe, the text starts at the padding and the icon sits right after it. Otherwise
            // the text moves right by the icon width + 2 and the icon moves back to the padding;
            // e.g. an icon width of 20 puts the text at X+30 and the icon at X+8.
            if (this.IsMe)
            {
                iconOffsetX = this.textSize.Width;
            }
            else
            {
                textOffsetX = RenderSettings.TextEmotionSize.Width + 2;
                iconOffsetX = -textOffsetX;
            }

            Point point = new Point(MainBody.X + this.padding + textOffsetX, MainBody.Y + this.padding + Y);
            Color fontColor = RenderSettings.PickFontColor(this.IsMe);

            Rectangle iconRect = new Rectangle(
                        new Point(point.X + iconOffsetX, point.Y),
                        RenderSettings.TextEmotionSize);
            this.DrawImage(render, this.icon, iconRect);

            // No emotion map is passed for this text.
            render.RenderTextEmotion(backColor, fontColor, point,
                   RenderSettings.TextFontName,
                   RenderSettings.TextFontSize,
                   RenderSettings.TextEmotionSize,
                   this.MainBodyMaxWidth,
                   this.text, null);
        }
        /// <summary>
        /// Adds no behaviour; the base item handles the click.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnMouseDown(bool isLeft, int Y, Point p)
        {
            return base.OnMouseDown(isLeft, Y, p);
        }
    }
}
