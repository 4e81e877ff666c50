/*
 * Draws a chat bubble holding text mixed with emotion icons, and lets the user drag to select part
 * of it. Its size is the renderer's text-emotion measurement plus padding. A pointer press starts
 * a selection, later moves extend it, and a release or deactivation clears it. Render paints the
 * bubble and text and, while a selection is active, stores the markup the renderer returns for it,
 * so GetSelectedMarkup reflects only the latest Render.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using SelneVex.Extensions.ChatRendering;
using ChatBubbles;
using ChatDataModels;
using ChatStyling;

namespace TextEmotionChat
{
   internal class TextEmotionMessage : ChatMessageBubble
   {
      private string text;

      /// <summary>
      /// Measuring and drawing both get this same map, so the measured size matches what is drawn.
      /// </summary>
      private Dictionary<uint, uint> emotionMap;

      /// <summary>
      /// Applied on every side: added twice to each dimension of the size, and once to each
      /// coordinate of the text origin.
      /// </summary>
      private int padding;

      private string selectedMarkup;

      private TextEmotionElement chatData;

      private bool selectionActive;

      /// <summary>
      /// Stays set after release; only OnActivated clears it, and while set OnPointerMoved keeps
      /// extending the selection.
      /// </summary>
      private bool pointerPressed;

      private Point selectionStart;

      private Point selectionEnd;

      [MethodImpl(MethodImplOptions.NoInlining)]
      public string GetSelectedMarkup()
      {
         return selectedMarkup;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public TextEmotionElement GetChatData()
      {
         return chatData;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void SetChatData(TextEmotionElement value)
      {
         chatData = value;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override ChatMessageType MessageType()
      {
         return ChatMessageType.TextEmotion;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      protected override Size GetDefaultSize()
      {
         Size size = Renderer.ComputeTextEmotionRenderSize(ChatStyle.MetaFontSize, ChatStyle.StatusIconSize, GetContentWidth(), text, emotionMap);
         // For example, a 200x40 text measurement with padding 8 gives a 216x56 bubble.
         return new Size(size.Width + 2 * padding, size.Height + 2 * padding);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void Render(ISysRender render, int offsetY)
      {
         base.Render(render, offsetY);
         Color bubbleColor = ChatStyle.PickBubbleColor(IsOutgoing());
         // The tail is filled before the body, and every point is shifted by offsetY only
         // vertically, as the bounds are.
         render.FillTriangle(bubbleColor, new Point(GetTailPoints()[0].X, GetTailPoints()[0].Y + offsetY), new Point(GetTailPoints()[1].X, GetTailPoints()[1].Y + offsetY), new Point(GetTailPoints()[2].X, GetTailPoints()[2].Y + offsetY));
         Rectangle bounds = new Rectangle(GetBounds().X, GetBounds().Y + offsetY, GetBounds().Width, GetBounds().Height);
         FillRoundedRectangle(render, bubbleColor, bounds, ChatStyle.BorderThickness);
         Point textOrigin = new Point(GetBounds().X + padding, GetBounds().Y + padding + offsetY);
         Color textColor = ChatStyle.PickTextColor(IsOutgoing());
         render.RenderTextEmotion(textColor, textOrigin, ChatStyle.MetaFontSize, ChatStyle.StatusIconSize, GetContentWidth(), text, emotionMap);
         if (!selectionActive)
         {
            return;
         }
         // Drawn over the plain text, and the returned markup replaces the previous selection.
         selectedMarkup = render.RenderTextEmotionSelected(textColor, textOrigin, ChatStyle.MetaFontSize, ChatStyle.StatusIconSize, GetContentWidth(), text, emotionMap, selectionStart, selectionEnd, ChatStyle.TimestampColor);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void OnPointerInput(bool pressed, int offsetY, Point position)
      {
         base.OnPointerInput(pressed, offsetY, position);
         // Both points reset on every input, so a release leaves the selection at the origin.
         selectionStart = new Point(0, 0);
         selectionEnd = new Point(0, 0);
         if (pressed)
         {
            selectionStart = position;
            selectionEnd = position;
            selectionActive = true;
            pointerPressed = true;
         }
         else
         {
            selectionActive = false;
            // Cleared here as well, so GetSelectedMarkup returns empty after release even without
            // a new Render.
            selectedMarkup = "";
         }
         RaiseUpdated();
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void OnPointerMoved(int offsetY, Point position)
      {
         base.OnPointerMoved(offsetY, position);
         if (!pointerPressed)
         {
            return;
         }
         // Only the end moves; the start stays at the press point.
         selectionEnd = position;
         RaiseUpdated();
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void OnActivated()
      {
         base.OnActivated();
         pointerPressed = false;
         RaiseUpdated();
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void OnDeactivated()
      {
         base.OnDeactivated();
         selectionActive = false;
         selectedMarkup = "";
         RaiseUpdated();
      }
   }
}
