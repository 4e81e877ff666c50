/*
 * Ordered frames of an animated GIF; the list is created once and handed out for callers to fill.
 */
using System.Collections.Generic;

namespace SelneVex.Extensions.ChatRendering
{
    public class GifImage
    {
        readonly List<GifFrame> frames = new List<GifFrame>();
        public List<GifFrame> Frames
        {
            get
            {
                return this.frames;
            }
        }
    }
}
