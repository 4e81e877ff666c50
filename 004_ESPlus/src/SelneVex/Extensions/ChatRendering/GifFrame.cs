/*
 * Holds one GIF frame: its image object, how long it stays on screen, and its width and height as
 * doubles.
 */
using System;

namespace SelneVex.Extensions.ChatRendering
{
    public class GifFrame
    {
        object img;
        public object Img
        {
            get
            {
                return img;
            }
            set
            {
                img = value;
            }
        }
        TimeSpan delay;
        /// <summary>
        /// GifChatItem casts TotalMilliseconds to int for its timer, which drops any fraction.
        /// </summary>
        public TimeSpan Delay
        {
            get
            {
                return delay;
            }
            set
            {
                delay = value;
            }
        }
        double width;
        /// <summary>
        /// Read only from the first frame, truncated to int, to size the GIF item.
        /// </summary>
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }
        double height;
        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

    }
}
