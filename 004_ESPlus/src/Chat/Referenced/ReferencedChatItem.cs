/*
 * Draws a quoted message inside a chat item as a padded box on the referenced background colour.
 * The box holds rich text made of the speaker's name, ": " and content that depends on the message
 * type. A quoted image also gets a scaled picture below the text.
 * ReComputeMainBodyOnRenderSurfaceSizeChanged measures the box and, for images, stores textSize
 * and imageSize. Render uses those to place the picture, so measuring has to run before an image
 * quote is rendered.
 */
using System.Collections.Generic;
using System.Drawing;
using SelneVex.Extensions.ChatRendering;
using SelneVex;
using System.Runtime.CompilerServices;

namespace Chat.Referenced
{
    // 引用
    class ReferencedChatItem : BaseChatItem
    {
        ReferencedChatMessage referencedMessage;
        string text;
        Dictionary<uint, uint> emotionMap;
        /// <summary>
        /// Applied on every side of the box and again as the gap between the text and the picture.
        /// </summary>
        int padding = 8; //内部边距。
        /// <summary>
        /// Set only for image quotes; otherwise it stays zero.
        /// </summary>
        Size textSize; //文本渲染后的大小。
        Size imageSize; //图片渲染后的大小。

        /// <summary>
        /// The quote shows its speaker's name and, by type, the text, the file name or the card's
        /// user name.
        /// </summary>
        public ReferencedChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, bool isMe, ReferencedChatMessage referencedMessage)
            : base(basicRender, renderDataProvider, surfaceWidth, "", "", isMe, false)
        {
            // The base item gets empty message and speaker IDs and no speaker name; the name goes
            // into the text instead.
            this.referencedMessage = referencedMessage;
            // Stays empty for images and any other type, so an image quote's text is just the name
            // followed by ": ".
            string content = "";
            if (referencedMessage.ChatMessageType == ChatMessageType.TextEmotion)
            {
                content = referencedMessage.TextContent;
            }
            else if (referencedMessage.ChatMessageType == ChatMessageType.File)
            {
                content = referencedMessage.FileName;
            }
            else if (referencedMessage.ChatMessageType == ChatMessageType.Card)
            {
                content = renderDataProvider.GetUserName(referencedMessage.CardUserID);
            }
            // The combined string is parsed once by ChatRenderFactory.ParseEmotionRichText, which
            // fills emotionMap through the out argument; both results are reused for measuring and
            // drawing.
            this.text = ChatRenderFactory.ParseEmotionRichText(renderDataProvider.GetUserName(referencedMessage.SpeakerID) + ": " + content, out this.emotionMap);
        }

        public override ChatMessageType ChatMessageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ChatMessageType.Referenced;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            if (referencedMessage.ChatMessageType == ChatMessageType.TextEmotion ||
                referencedMessage.ChatMessageType == ChatMessageType.File ||
                referencedMessage.ChatMessageType == ChatMessageType.Card)
            {
                // 文本、文件、卡片
                Size textRenderSize = basicRender.ComputeTextEmotionRenderSize(RenderSettings.TextFontName, RenderSettings.ReferencedTextFontSize, RenderSettings.ReferencedTextEmotionSize, this.MainBodyMaxWidth, this.text, this.emotionMap);
                // E.g. text measured at 100x20 gives a 116x36 box.
                return new Size(textRenderSize.Width + 2 * this.padding, textRenderSize.Height + 2 * this.padding);
            }

            if (referencedMessage.ChatMessageType == ChatMessageType.Image)
            {
                // 图片
                this.textSize = basicRender.ComputeTextEmotionRenderSize(RenderSettings.TextFontName, RenderSettings.ReferencedTextFontSize, RenderSettings.ReferencedTextEmotionSize, this.MainBodyMaxWidth, this.text, this.emotionMap);
                this.imageSize = ChatRenderHelper.GetBitmapMaxSize(referencedMessage.ImageSize, RenderSettings.ReferencedImageMaxSize);

                // 维度和
                int width = ((this.textSize.Width > this.imageSize.Width) ?
                    this.textSize.Width : this.imageSize.Width);

                // Text, gap and picture are stacked: with text 120x20 and a picture of 80x60,
                // height is 20+8+60=88 and the returned size is 136x104.
                int height = this.textSize.Height + this.padding + this.imageSize.Height;

                return new Size(width + this.padding * 2, height + this.padding * 2);
            }

            // Any other quoted type gets an empty 0x0 body.
            return new Size(0, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(ISysRender render, int Y)
        {
            Rectangle MainBody = this.MainBody;
            Rectangle rect = new Rectangle(MainBody.X, MainBody.Y + Y, MainBody.Width, MainBody.Height);

            // Only the MainBody rectangle is filled; base.Render is not called, so nothing else of
            // the item is drawn.
            FillRectangle(render, RenderSettings.ReferencedTextBackColor, rect, RenderSettings.EmotionPadding); //绘制背景

            Point p = new Point(this.MainBody.X + this.padding, this.MainBody.Y + padding + Y);
            render.RenderTextEmotion(
                    RenderSettings.ReferencedTextBackColor, RenderSettings.ReferencedTextFontColor, p,
                    RenderSettings.TextFontName,
                    RenderSettings.ReferencedTextFontSize,
                    RenderSettings.ReferencedTextEmotionSize, this.MainBodyMaxWidth,
                    this.text, this.emotionMap);

            if (!(referencedMessage.ChatMessageType == ChatMessageType.Image))
            {
                return;
            }

            // The top edge sits one padding, the text height and another padding below MainBody.Y,
            // which matches the height computed above.
            Rectangle imageRect = new Rectangle(this.MainBody.X + this.padding, this.MainBody.Y + this.padding * 2 + textSize.Height + Y, this.imageSize.Width, this.imageSize.Height);
            render.DrawImage(this.referencedMessage.Image, imageRect);
        }
    }
}
