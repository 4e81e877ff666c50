/*
 * Surface contract for a chat control: the cursors it can show, mouse events with positions, size
 * and vertical scroll changes, invalidation, and setting the total content height.
 */
namespace SelneVex.Extensions.ChatRendering
{
    using System;
    using System.Drawing;

    public enum ChatControlCursors
    {
        Arrow, Hand, Wait
    }

    public interface IChatControl
    {
        Size RenderSize { get; }
        event Action<Point> WhenMouseMove;
        event Action<Point> WhenMouseLeave;
        event Action<bool, Point> WhenMouseDown;
        event Action<Point> WhenMouseUp;

        event Action<Size> RenderSurfaceSizeChanged;
        event Action<int> RenderSurfaceYScrollChanged;
        void InvalidateSurface();
        void SetRenderTotalHeight(int totalHeight);
    }
}
