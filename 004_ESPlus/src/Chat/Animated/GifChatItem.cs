/*
 * Plays an animated GIF inside a chat item. The constructor sizes the item from the first frame
 * and starts a one-shot timer. Each tick moves to the next frame, reschedules the timer with that
 * frame's delay and calls SpringNeedRedraw. Render draws whichever frame frameIndex points at. The
 * chain of ticks continues until Dispose disposes the timer, after which the next tick returns
 * without rescheduling.
 */
using System.Drawing;
using SelneVex;
using SelneVex.Extensions.ChatRendering;
using System.Runtime.CompilerServices;

namespace Chat.Animated
{
    //显示Gif的子项。
    class GifChatItem : BaseChatItem
    {
        GifImage gifImage; //已加载的GIF图片。
        System.Threading.Timer playTimer; //播放定时器。
        Size imageSize; //按最大限制转换后的图片大小
        /// <summary>
        /// Written by the timer callback on a thread-pool thread and read by Render; it stays
        /// within 0..Frames.Count-1.
        /// </summary>
        int frameIndex; //当前帧的索引号。

        public GifChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, GifImage gifImage)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
        {
            this.gifImage = gifImage;
            // Needs at least one frame; an empty Frames list makes the List indexer throw
            // ArgumentOutOfRangeException.
            GifFrame first = gifImage.Frames[0];
            Size oriSize = new Size((int)first.Width, (int)first.Height);
            // Sized like a still picture: only one larger than RenderSettings.MaxWidth is scaled down.
            this.imageSize = (oriSize.Width > RenderSettings.MaxWidth || oriSize.Height > RenderSettings.MaxWidth) ? ChatRenderHelper.GetBitmapMaxSize(oriSize, RenderSettings.MaxWidth) : oriSize;
            // The first frame shows for its own delay; a single frame is never advanced.
            int dueTime = gifImage.Frames.Count > 1 ? (int)first.Delay.TotalMilliseconds : System.Threading.Timeout.Infinite;
            // A period of 0 makes the timer fire once, and OnPlayTimerTick re-arms it each time,
            // so every frame can use its own delay.
            this.playTimer = new System.Threading.Timer(this.OnPlayTimerTick, null, dueTime, 0);
        }

        public override ChatMessageType ChatMessageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ChatMessageType.Gif;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(ISysRender render, int Y)
        {
            base.Render(render, Y); //绘制边框背景，子项高度不够显示时的背影。

            Rectangle rect = new Rectangle(this.MainBody.X, this.MainBody.Y + Y, imageSize.Width, imageSize.Height);
            object img = gifImage.Frames[frameIndex].Img;
            render.DrawImage(img, rect); //绘制自身。
            
        }
        /// <summary>
        /// Returns the scaled size, except that a picture both lower and narrower than
        /// RenderSettings.MediumEmotionSize gets the medium height and keeps its width; e.g. with a
        /// 40x40 medium size, 20x30 becomes 20x40 while 60x30 stays 60x30.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {   
            //控制自身大小，返回值为自身的大小。
            while (imageSize.Height < RenderSettings.MediumEmotionSize.Height)
            {
                if (imageSize.Width < RenderSettings.MediumEmotionSize.Width)
                    return new Size(imageSize.Width, RenderSettings.MediumEmotionSize.Height); ;

                return imageSize;
            }

            return imageSize;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnPlayTimerTick(object state)
        {
            //播放动画
            while (true)
            {
                // Wraps after the last frame: with 3 frames the index goes 0, 1, 2, 0.
                frameIndex = frameIndex < this.gifImage.Frames.Count - 1 ? frameIndex + 1 : 0;

                //定时器播放应及时同步时间，如果最后几帧播放过程中消息展开，位置会有偏移。
                GifFrame gf = gifImage.Frames[frameIndex];
                try
                {
                    playTimer.Change((int)gf.Delay.TotalMilliseconds, 0);
                }
                catch (System.ObjectDisposedException)
                {
                    // Disposing the timer ends the animation here, before any redraw is requested.
                    return; //子项已释放，停止播放。
                }

                SpringNeedRedraw();
                return;
            }
        }
 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            playTimer.Dispose();
        }
    }
}
