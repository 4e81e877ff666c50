/*
 * Shows a sent or received picture in a chat item, scaled down to RenderSettings.MaxWidth only
 * when larger. While an optional progress observer reports ProgressState.Disrupted, it draws the
 * send-failed overlay on top. The observer is read only at render time, so the overlay follows its
 * current state on each redraw.
 */
using System;
using System.Drawing;
using SelneVex;
using SelneVex.Extensions.ChatRendering;
using System.Runtime.CompilerServices;

namespace Chat.Progress
{
    //显示图片的子项。
    class ProgressImageChatItem : BaseChatItem
    {
        object image;

        /// <summary>
        /// Returns the image object exactly as it was passed to the constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetImage()
        {
            return this.image;
        }

        /// <summary>
        /// May be null, in which case no overlay is ever drawn.
        /// </summary>
        IProgressObserverable progressObserver; //图片发送中或接收中。
        Size imageSize; //按最大限制转换后的图片大小

        public ProgressImageChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, object image, Size oriSize, IProgressObserverable progressObserver)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
        {
            this.image = image;
            this.progressObserver = progressObserver;
            // Only a picture larger than RenderSettings.MaxWidth is scaled down to fit it.
            this.imageSize = (oriSize.Width > RenderSettings.MaxWidth || oriSize.Height > RenderSettings.MaxWidth) ? ChatRenderHelper.GetBitmapMaxSize(oriSize, RenderSettings.MaxWidth) : oriSize;
        }
        public override ChatMessageType ChatMessageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ChatMessageType.Image;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(ISysRender render, int Y)
        {
            //绘制边框背景，子项高度不够显示时的背影。
            base.Render(render, Y);

            Rectangle rect = new Rectangle(this.MainBody.X, this.MainBody.Y + Y, imageSize.Width, imageSize.Height);
            render.DrawImage(image, rect); //绘制自身

            {
                // Read once into a local so the null check and the state check use the same
                // reference.
                IProgressObserverable pb = progressObserver;
                if (pb != null)
                {
                    bool Me = pb.ProgressState == ProgressState.Disrupted;
                    if (Me)
                    {
                        // Drawn after the picture so the overlay covers it.
                        DrawImageOfSendFailed(render, Y); //绘制子项失败的蒙板。
                    }
                }
            }
        }
        /// <summary>
        /// Same rule as the GIF item: only a picture both lower and narrower than
        /// RenderSettings.MediumEmotionSize is stretched to the medium height, and its width is
        /// kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            while (imageSize.Height < RenderSettings.MediumEmotionSize.Height)
            {
                if (imageSize.Width < RenderSettings.MediumEmotionSize.Width)
                    return new Size(imageSize.Width, RenderSettings.MediumEmotionSize.Height); ;

                return imageSize;
            }

            return imageSize;
        }
    }
}
