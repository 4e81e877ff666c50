/*
 * Declares one chat message as drawn in a chat view. It carries an ID, a sender, a type and
 * whether it is the user's own, and it fits itself to a maximum width. It renders through an
 * ISysRender, can be positioned, highlighted, hit-tested, expanded or collapsed, and reports its
 * height. Rendered handlers can be added and removed.
 */
using System;
using System.Drawing;
using SelneVex.Extensions.ChatRendering;

namespace ChatMessageRendering
{
    internal interface ChatBubbleBase
    {
        void AddRenderedHandler(Action<ChatBubbleBase> handler);
        void RemoveRenderedHandler(Action<ChatBubbleBase> handler);
        ChatMessageType GetMessageType();

        string MessageID { get;  }
        string GetSenderId();
        bool IsSelfMessage();
        void SetMaxWidth(int maxWidth);

        void Render(ISysRender sysRender, int sysParameter);
        void SetPosition(int sysParameter, Point position);
        void UpdateHighlight(bool show, int sysParameter, Point position);
        void ExpandMessage();
        void CollapseMessage();
        int GetHeight();
        bool Contains(int sysParameter, Point position);
        void Initialize();
    }
}
