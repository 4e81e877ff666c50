/*
 * Draws an image message scaled into its whole bounds, after the base bubble rendering. If a
 * progress observer exists and reports a disrupted state, it adds a send-failed icon.
 */
using SelneVex;
using SelneVex.Extensions.ChatRendering;
using System.Drawing;

namespace ProgressImageRendering
{
    class ProgressImageElement : ChatBubbles.ChatMessageBubble
    {
        IProgressObserverable progressObserver;

        private object image;
        public object GetImage() => image;


        Size defaultSize;
        public override ChatMessageType MessageType()
        {
            return ChatMessageType.Image;
        }

        public override void Render(ISysRender render, int nMinY)
        {
            base.Render(render, nMinY);
            Rectangle rect = new Rectangle(GetBounds().X, GetBounds().Y + nMinY, GetBounds().Width, GetBounds().Height);
            // The image is stretched to the full bounds rectangle, shifted down by the row offset.
            render.DrawImage(image, rect);
            if (progressObserver != null)
            {
                if (progressObserver.ProgressState == ProgressState.Disrupted)
                {
                    // Drawn after the image, so the failure icon appears on top of it.
                    this.DrawSendFailedIcon(render, nMinY);
                }
            }
        }

        protected override Size GetDefaultSize()
        {
            // Layout takes its size from the stored defaultSize rather than measuring the image.
            return defaultSize;
        }
    }
}
