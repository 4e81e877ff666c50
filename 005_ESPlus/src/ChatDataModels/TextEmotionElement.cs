/*
 * Sizes and draws a system-coloured rounded box for a referenced message. The box shows text mixed
 * with emotion icons, and for image references a scaled thumbnail as well. GetDefaultSize picks
 * the layout by the referenced message type. For images it also stores the text and image sizes,
 * and Render reads them afterwards to place the picture.
 */
using ESBasic;
using SelneVex;
using SelneVex.Extensions.ChatRendering;
using System.Collections.Generic;
using System.Drawing;

namespace ChatDataModels
{
    class TextEmotionElement : ChatBubbles.ChatMessageBubble
    {
        ReferencedChatMessage referencedMessage;
        int padding;
        string text;


   
        Dictionary<uint, uint> emotionMap;

        protected override Size GetDefaultSize()
        {
            Size contentSize = new Size(0, 0);
            // Text-emotion, file and card references share one layout: the measured text plus
            // padding on every side.
            if (referencedMessage.ChatMessageType == ChatMessageType.TextEmotion || referencedMessage.ChatMessageType == ChatMessageType.File || referencedMessage.ChatMessageType == ChatMessageType.Card)
            {
                Size emotionSize = this.Renderer.ComputeTextEmotionRenderSize(
                       ChatStyling.ChatStyle.IconPadding,
                       ChatStyling.ChatStyle.BadgeSize,
                       this.GetContentWidth(),
                       text,
                       emotionMap);
                // Any other type than these three or Image leaves the size at 0 by 0.
                contentSize = new Size(emotionSize.Width + 2 * padding, emotionSize.Height + 2 * padding);
            }
            else if (referencedMessage.ChatMessageType == ChatMessageType.Image)
            {
                // Assigns the fields, not locals, because Render reuses textSize and imageSize to
                // place the thumbnail.
                textSize = this.Renderer.ComputeTextEmotionRenderSize(
                       ChatStyling.ChatStyle.IconPadding,
                       ChatStyling.ChatStyle.BadgeSize,
                       this.GetContentWidth(),
                       text,
                       emotionMap);
                imageSize = LayoutUtilities.LayoutHelper.ScaleToFit(this.referencedMessage.ImageSize, ChatStyling.ChatStyle.ThumbnailMaxSize);
                int width = (textSize.Width > imageSize.Width) ? textSize.Width : imageSize.Width;

                // Stacks padding, text, padding, image, padding, padding: padding 8, text 20 and
                // image 100 give 20 + 8 + 100 + 16 = 144.
                contentSize = new Size(width + padding * 2, textSize.Height + padding + imageSize.Height + padding * 2);
            }
          

            return contentSize;
        }

        public override void Render(ISysRender render, int nMinY)
        {
            Rectangle rect = new Rectangle(GetBounds().X, GetBounds().Y + nMinY, GetBounds().Width, GetBounds().Height);
            // The background is filled first so the text and the image are drawn over it.
            this.FillRoundedRectangle(render, ChatStyling.ChatStyle.SystemBubbleColor, rect, ChatStyling.ChatStyle.BorderThickness);

            Point emotionLoc = new Point(GetBounds().X + padding, GetBounds().Y + padding + nMinY);
            render.RenderTextEmotion(
                ChatStyling.ChatStyle.ShadowColor, 
                emotionLoc,
                ChatStyling.ChatStyle.IconPadding,
                ChatStyling.ChatStyle.BadgeSize,
                this.GetContentWidth(),
                text,
                emotionMap
                );

            if (referencedMessage.ChatMessageType == ChatMessageType.Image)
            {
                // The image starts 2 × padding plus the text height down, so with padding 8 and
                // text 20 it starts at 36, ends at 136, and leaves 8 below inside 144.
                Rectangle imageRect = new Rectangle(GetBounds().X + padding, GetBounds().Y + padding * 2 + textSize.Height + nMinY, imageSize.Width, imageSize.Height);
                render.DrawImage(referencedMessage.Image, imageRect);
            }
        }
       
        Size textSize;

        Size imageSize;
    }
}
