/*
 * Draws a fixed 296 by 102 contact card for a user, with avatar, name, ID and a footer label, and
 * tracks hover so the card redraws in other colours while the pointer is over it. The name is
 * looked up once at construction, while the avatar is fetched from the data provider on every
 * Render. The font name is set once in the static constructor and shared by every card.
 */
using CPF.Drawing;
using SelneVex.Extensions.ChatRendering;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ChatCardItems
{
    internal class CardChatItem : BaseChatItem
    {

        /// <summary>
        /// Filled once by the static constructor from the string table and passed to every
        /// DrawString in Render.
        /// </summary>
        static string fontName;

        string userId;

        Size cardSize;

        string subTitle;

        string title;
        bool hovered;

        /// <summary>
        /// The card shows the user's name as title and the user ID as subtitle; it is as wide as
        /// a file card and its footer ends at y 102.
        /// </summary>
        public CardChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, string cardUserID)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
        {
            this.userId = cardUserID;
            // Resolved only once, so Render does not query the provider for the name again.
            this.title = renderDataProvider.GetUserName(cardUserID);
            this.subTitle = cardUserID;
            this.cardSize = new Size(296, 102);
        }


        public string GetUserId()
        {
            return userId;
        }


        public override ChatMessageType ChatMessageType
        {
            get
            {
                return ChatMessageType.Card;
            }
        }

        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            return cardSize;
        }

        public override void Render(ISysRender surface, int topSpace)
        {
            base.Render(surface, topSpace);
            object headImage = renderDataProvider.GetUserHeadImage(userId);
            Point bp = ContentBackgroundPosition;
            if (IsMe)
            {
                // Own messages right-align the card: it is shifted by the gap between
                // MainBodyMaxWidth and the card's 296 px width.
                bp = new Point(ContentBackgroundPosition.X + MainBodyMaxWidth - cardSize.Width, ContentBackgroundPosition.Y);
            }
            Point contentBodyPoint = new Point(bp.X, bp.Y + topSpace);
            // The whole card is filled first; the inset 1 px fill that follows leaves this colour
            // as a one-pixel border.
            surface.FillRectangle(RenderSettings.BackgroundColor, new Rectangle(contentBodyPoint.X, contentBodyPoint.Y, cardSize.Width, cardSize.Height));
            surface.FillRectangle(hovered ? RenderSettings.AlternateBackColor : RenderSettings.HighlightColor, new Rectangle(contentBodyPoint.X + 1, contentBodyPoint.Y + 1, cardSize.Width - 2, cardSize.Height - 2));
            // A one-pixel rule at y 78 divides the body from the footer band below.
            surface.FillRectangle(hovered ? RenderSettings.BorderLightColor : RenderSettings.HeaderBackColor, new Rectangle(contentBodyPoint.X + 1, contentBodyPoint.Y + 78, cardSize.Width - 2, 1));
            // The footer band runs from y 79 for 23 px, reaching the card's bottom at 102.
            surface.FillRectangle(hovered ? RenderSettings.HoverBackColor : RenderSettings.PanelColor, new Rectangle(contentBodyPoint.X + 1, contentBodyPoint.Y + 79, cardSize.Width - 2, 23));
            // The avatar sits 14 px in from the top-left, sized to LargeEmotionSize.
            surface.DrawImage(headImage, new Rectangle(contentBodyPoint.X + 14, contentBodyPoint.Y + 14, RenderSettings.LargeEmotionSize.Width, RenderSettings.LargeEmotionSize.Height));
            // Title and subtitle share x 76, to the right of the avatar, at y 20 and y 46.
            surface.DrawString(RenderSettings.BorderColor, new Point(contentBodyPoint.X + 76, contentBodyPoint.Y + 20), title, RenderSettings.SmallFontSize, 0, fontName);
            surface.DrawString(RenderSettings.MutedColor, new Point(contentBodyPoint.X + 76, contentBodyPoint.Y + 46), subTitle, RenderSettings.TinyFontSize, 0, fontName);
            // Footer label text comes from the string table by key, at fixed size 12.
            surface.DrawString(RenderSettings.SeparatorColor, new Point(contentBodyPoint.X + 14, contentBodyPoint.Y + 82), ResourceCipher.StringTable.nyHasm2uXY(16962), 12, 0, fontName);
        }

        public override void OnMouseMove(int position, Point p)
        {
            // Any move while already hovered is ignored, so only the first move after entering
            // triggers a redraw.
            if (hovered)
            {
                return;
            }
            hovered = true;
            SpringNeedRedraw();
        }

        public override void OnMouseLeave()
        {
            // Redraws only when leaving after a hover was recorded.
            if (!hovered)
            {
                return;
            }
            hovered = false;
            SpringNeedRedraw();
        }


        static CardChatItem()
        {
            fontName = ResourceCipher.StringTable.nyHasm2uXY(16974);
        }

    }
}
