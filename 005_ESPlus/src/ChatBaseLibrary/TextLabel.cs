/*
 * Shows a chat-list label of meta text with no bubble of its own. It measures the text to get its
 * size, computes a horizontal text offset on layout, and draws the string.
 */
using SelneVex.Extensions.ChatRendering;
using System.Drawing;
namespace ChatBaseLibrary
{
    class TextLabel : ChatBubbles.ChatMessageBubble
    {

        protected string text;
        protected int margin;
        public TextLabel(IRender render, int maxWidth, string labelText, int? customFontSize = null)
            : base(render, null, maxWidth, "", "", false, false)
        {
            this.margin = 6;
            this.text = labelText;
            // With no custom size, the label uses the style's small font; both measuring and
            // drawing read this field.
            this.fontSize = (!customFontSize.HasValue ? ChatStyling.ChatStyle.SmallFontSize : customFontSize.Value);
        }

        protected override Size GetDefaultSize()
        {
            Size stringSize = this.Renderer.ComputeStringRenderSize(text, this.fontSize, this.GetContentWidth());
            // The text gets one margin above and one below, so text 14 high with a margin of 6
            // gives a height of 26.
            return new Size(stringSize.Width, stringSize.Height + 2 * margin);
        }
        int textX;
        int fontSize;
        protected override void OnLayoutUpdated(bool allowXOverflow)
        {
            base.OnLayoutUpdated(allowXOverflow);
            // Offsets X by half the gap between the content width and the bounds width: X 10,
            // content 300 and bounds 100 give 110.
            textX = GetBounds().X + (GetContentWidth() - GetBounds().Width) / 2;
        }
        public override void Render(ISysRender render, int nMinY)
        {
            // Draws only the string, without base.Render, one margin below the row offset nMinY.
            render.DrawString(ChatStyling.ChatStyle.MetaTextColor, new Point(textX, nMinY + margin), text, fontSize, this.GetContentWidth());
        }
    }
}
