/*
 * Contract for one item in a chat view, plus the enums it uses. An item draws itself at a vertical
 * offset the caller gives, reports its height and the spacing before the next item, takes mouse
 * input with that same offset, and raises NeedRedraw with itself when it needs repainting.
 * ChatMessageType runs from None at 0 to Customized at 10.
 */
using System;
using System.Drawing;

namespace SelneVex.Extensions.ChatRendering
{
    public interface IChatItem : IDisposable
    {
        event Action<IChatItem> NeedRedraw;

        ChatMessageType ChatMessageType { get; }
        string MessageID { get; }
        string SpeakerID { get; }
        bool IsMe { get; }
        
        void ChangeSurfaceRenderWidth(int width);
        /// <summary>
        /// Render, the mouse handlers and the hit tests all take startY, so a caller should pass
        /// the same offset it used to draw the item.
        /// </summary>
        void Render(ISysRender g, int startY);

        void OnMouseMove(int startY, Point p);
        bool OnMouseDown(bool leftButton, int startY, Point p);
        void OnMouseUp(bool leftButton);
        void OnMouseLeave();
        int RenderHeight { get;}
        bool MessageMainBodyContains(int startY, Point pt);
        bool HeadImageContains(int startY, Point pt);

        void Initialize();
        void Reset();
        int NextItemSpaceLength { get; }
    }

    public enum ChatMessageType
    {
        None,
        TextEmotion,
        Image,
        Gif,
        File,
        Card,
        Snap,
        AudioMessage,
        Media,
        Referenced,
        Customized
    }
    
    public enum FileTransState
    {
        NotStart,
        Trasnfering,
        Paused,
        Completed,
        Cancelled,
        Disruptted,
    }

    public enum FileBoxButtonType
    {
        Open, OpenFolder, Accept, Cancel, Reject, TurnOffline
    }
}
