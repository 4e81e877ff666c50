/*
 * Draws a snap message as a bubble with a tail, both in the direction colour, and shows its text
 * in the warning colour. The size comes from the text measured at the meta font size plus padding.
 */
using SelneVex.Extensions.ChatRendering;
using System.Drawing;

namespace SnapRendering
{
    class SnapElement : ChatBubbles.ChatMessageBubble
    {
        int padding;
        string text;
        public override ChatMessageType MessageType()
        {
            return ChatMessageType.Snap;
        }

        protected override Size GetDefaultSize()
        {
            Size contentSize = this.Renderer.ComputeStringRenderSize(text, ChatStyling.ChatStyle.MetaFontSize);
            // Text 16 high with padding 5 gives 16 + 10 + 2 = 28; the width gets only the padding.
            return new Size(contentSize.Width + 2 * padding, contentSize.Height + 2 * padding + 2);
        }

        public override void Render(ISysRender render, int nMinY)
        {
            base.Render(render, nMinY);
            Color bubbleColor = ChatStyling.ChatStyle.GetBubbleColor(IsOutgoing());
            // The three tail points are shifted by nMinY like the rectangle, and the triangle is
            // filled before the body.
            render.FillTriangle(bubbleColor, new Point(GetTailPoints()[0].X, GetTailPoints()[0].Y + nMinY), new Point(GetTailPoints()[1].X, GetTailPoints()[1].Y + nMinY), new Point(GetTailPoints()[2].X, GetTailPoints()[2].Y + nMinY));
            Rectangle rect = new Rectangle(GetBounds().X, GetBounds().Y + nMinY, GetBounds().Width, GetBounds().Height);
            this.FillRoundedRectangle(render, bubbleColor, rect, ChatStyling.ChatStyle.BorderThickness);
            // Passes no emotion map, and the text starts one padding inside the bubble's top-left
            // corner.
            render.RenderTextEmotion(ChatStyling.ChatStyle.WarningColor, new Point(GetBounds().X + padding, GetBounds().Y + padding + nMinY), ChatStyling.ChatStyle.MetaFontSize, ChatStyling.ChatStyle.StatusIconSize, this.GetContentWidth(), text, null);
        }
    }
}
