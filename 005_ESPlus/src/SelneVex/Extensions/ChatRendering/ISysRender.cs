/*
 * Low-level drawing primitives built on IRender's measuring: a settable drawing context, shape
 * fills, drawing images and strings, and rendering text with inline emotions.
 */
namespace SelneVex.Extensions.ChatRendering
{
    using System.Drawing;
    using System.Collections.Generic;

    public interface ISysRender : IRender
    {
        void SetDrawingContext(object drawingContext);

        void FillRectangle(Color color, Rectangle rectangle);

        void FillEllipse(Color color, Point center, int radiusX, int radiusY);

        void DrawImage(object image, Rectangle rectangle);

        void DrawString(Color color, Point position, string str, int emSize, int maxWidth = 0);

        void FillTriangle(Color color, Point pt1, Point pt2, Point pt3);

        /// <summary>
        /// Emotions maps uint keys to uint values, the same shape that ComputeTextEmotionRenderSize
        /// takes.
        /// </summary>
        void RenderTextEmotion(Color color, Point position, int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint,uint> emotions);

        //返回复制内容
        string RenderTextEmotionSelected(Color color, Point position, int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint, uint> emotions, Point SelectionStart, Point SelectionEnd, Color selectionBack);
    }
}
