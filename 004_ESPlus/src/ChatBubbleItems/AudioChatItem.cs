/*
 * Draws a voice-message bubble whose width grows with the clip's duration, with the duration text
 * beside a speaker icon made of a filled arc and up to two wave arcs.
 * ReComputeMainBodyOnRenderSurfaceSizeChanged measures the text into textSize, which Render then
 * uses to place it, so sizing must run before drawing. StartPlayback and StopPlayback switch a
 * System.Threading.Timer on and off. Each 300 ms tick moves currentFrame through 0, 1, 2, 1, 0 and
 * asks for a redraw, and Render hides wave arcs according to that frame.
 */
using CPF.Drawing;
using CPF.Threading;
using ESBasic.Helpers;
using SelneVex.Extensions.ChatRendering;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;

namespace ChatBubbleItems
{
    internal class AudioChatItem : BaseChatItem
    {

        int padding;

        /// <summary>
        /// Duration followed by a double quote, e.g. 5 seconds gives 5".
        /// </summary>
        string durationText;

        int durationSeconds;

        System.Threading.Timer animationTimer;

        Size textSize;

        /// <summary>
        /// How many wave arcs are hidden: 0 shows both, 1 only the inner one, 2 none. Written by
        /// the timer callback on a thread-pool thread and read by Render.
        /// </summary>
        int currentFrame;
        /// <summary>
        /// Direction of the frame sweep, flipped only at the ends 0 and 2.
        /// </summary>
        bool increasing;
        object payload;
        bool playing;

        public AudioChatItem(IRender basicRender, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName, int durationSeconds, object payload)
            : base(basicRender, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
        {
            this.padding = 8;
            this.durationSeconds = durationSeconds;
            this.durationText = durationSeconds + "\"";
            this.payload = payload;
            // Idle until StartPlayback.
            this.animationTimer = new System.Threading.Timer(this.OnAnimationTimerTick, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }


        public object GetPayload()
        {
            return payload;
        }

        public override ChatMessageType ChatMessageType
        {
            get
            {
                return ChatMessageType.AudioMessage;
            }
        }

        protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
        {
            textSize = basicRender.ComputeStringRenderSize(durationText, RenderSettings.BaseFontSize);
            // The int product 140 * durationSeconds is formed first, then scaled: 30 s gives 60 +
            // 4200 / 60 = 130 px, 60 s gives 200 px.
            int width = 60 + (int)(140 * durationSeconds * 1.0f / 60);
            // Height is the text height plus 8 px padding above and below plus 2.
            Size size = new Size(width, textSize.Height + 2 * padding + 2);
            return size;
        }

        public override void Render(ISysRender surface, int topSpace)
        {
            base.Render(surface, topSpace);
            Color color = RenderSettings.PickBackColor(IsMe);
            surface.FillTriangle(color, new Point(Triangle[0].X, Triangle[0].Y + topSpace), new Point(Triangle[1].X, Triangle[1].Y + topSpace), new Point(Triangle[2].X, Triangle[2].Y + topSpace));
            Rectangle contentBodyRect = new Rectangle(MainBody.X, MainBody.Y + topSpace, MainBody.Width, MainBody.Height);
            FillRectangle(surface, color, contentBodyRect, RenderSettings.EmotionPadding);

            // The icon's anchor sits 8 px inside the right edge for own messages and 8 px inside
            // the left edge for others.
            Point center = (IsMe ? new Point(contentBodyRect.Right - padding, contentBodyRect.Y + (contentBodyRect.Height / 2)) : new Point(contentBodyRect.Left + padding, contentBodyRect.Y + (contentBodyRect.Height / 2)));
            Color linesColor = RenderSettings.PickFontColor(IsMe);
            // The text is placed 24 px from the anchor toward the bubble's inside: for own
            // messages it ends there, otherwise it starts there.
            surface.DrawString(linesColor, IsMe ? new Point(center.X - 20 - textSize.Width - 4, contentBodyRect.Y + padding) : new Point(center.X + 20 + 4, contentBodyRect.Y + padding), durationText, RenderSettings.BaseFontSize, 0, null);

            int thick = 6;
            bool clockwise = !IsMe;
            int direction;
            if (IsMe)
            {
                // Positive direction makes the arcs open leftward, away from the right-hand
                // anchor.
                direction = 1;
            }else{
                direction = -1;
            }

            Point p0 = new Point(center.X, center.Y);
            // The filled arc's ends lie 4 px from the anchor and 3 px above and below it.
            Point p1 = new Point(center.X - 4 * direction, center.Y - 3);
            Point p2 = new Point(center.X - 4 * direction, center.Y + 3);
            surface.FillArc(linesColor, 6, p0, p1, p2, clockwise);

            if (currentFrame <= 1)
            {
                // Inner wave: 9 px from the anchor, half-height 5.
                Point p11 = new Point(p1.X - thick * direction + direction, center.Y - 5);
                Point p12 = new Point(p1.X - thick * direction + direction, center.Y + 5);
                surface.DrawArc(linesColor, 12, p11, p12, clockwise);
            }

            // Only frame 0 goes on to draw the outer wave, 16 px out with half-height 8.
            if (currentFrame != 0)
            {
                return;
            }

            Point p21 = new Point(p1.X - thick * 2 * direction, center.Y - 8);
            Point p22 = new Point(p1.X - thick * 2 * direction, center.Y + 8);
            surface.DrawArc(linesColor, 18, p21, p22, clockwise);
        }

        public bool IsPlaying()
        {
            return playing;
        }

        public void StartPlayback()
        {
            // Keeps a second call from restarting the animation cycle.
            if (playing)
            {
                return;
            }
            playing = true;
            // A due time of 0 fires the first tick at once; later ticks follow every 300 ms.
            animationTimer.Change(0, 300);
        }

        public void StopPlayback()
        {
            if (!playing)
            {
                return;
            }
            playing = false;
            // -1 equals Timeout.Infinite for both values, which halts the timer.
            animationTimer.Change(-1, -1);
            // Resetting to frame 0 and redrawing leaves the full, still icon.
            currentFrame = 0;
            SpringNeedRedraw();
        }

        void OnAnimationTimerTick(object state)
        {
            // At 0 the sweep turns upward and at 2 downward, giving 0→1→2→1→0→1 over successive
            // ticks.
            if (currentFrame == 0)
            {
                increasing = true;
            }
            if (currentFrame == 2)
            {
                increasing = false;
            }
            if (increasing)
            {
                currentFrame++;
            }
            else
            {
                currentFrame--;
            }
            SpringNeedRedraw();
        }

        public override void Dispose()
        {
            animationTimer.Dispose();
        }

    }
}
