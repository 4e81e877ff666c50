using System;
using System.Collections.Generic;
using SelneVex.Extensions.ChatRendering;
using SkiaSharp;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The chat renderer driven as a host drives it: through ChatRenderFactory, with its built-in
    /// backend drawing onto a canvas and a surface control that reports mouse downs.
    /// </summary>
    public class ChatRenderingTests
    {
        [Fact]
        public void EmotionRichTextParsesAndConstructsBothWays()
        {
            string parsed = ChatRenderFactory.ParseEmotionRichText("hi[001]there[012]", out Dictionary<uint, uint> emotions);
            Assert.Equal("hi\u0003there\u0003", parsed);
            Assert.Equal(new Dictionary<uint, uint> { { 2, 1 }, { 8, 12 } }, emotions);
            Assert.Equal("hi[001]there[012]", ChatRenderFactory.ConstructEmotionRichText(parsed, emotions));

            // Brackets that hold no three-digit code stay text.
            Assert.Equal("[ab1] and [-01]", ChatRenderFactory.ParseEmotionRichText("[ab1] and [-01]", out emotions));
            Assert.Empty(emotions);
            Assert.Equal("plain text", ChatRenderFactory.ParseEmotionRichText("plain text", out emotions));
            Assert.Empty(emotions);
            Assert.Equal("plain text", ChatRenderFactory.ConstructEmotionRichText("plain text", emotions));
        }

        [Fact]
        public void ItemsAreLaidOutOneBelowTheOtherWithTheReportedHeights()
        {
            using (Chat chat = new Chat(800))
            {
                SurfaceControl control = chat.Control;
                IChatRender render = chat.Render;
                SKBitmap surface = chat.Surface;
                List<int> tops = new List<int> { control.TotalHeight };
                render.AddChatItemText("m1", "friend", "hello[001]");
                tops.Add(control.TotalHeight);
                render.AddChatItemImage("m2", "me", CPF.Drawing.Image.FromBuffer(Png(300, 150, SKColors.Red)), new System.Drawing.Size(300, 150));
                tops.Add(control.TotalHeight);
                render.AddChatItemFile("p1", "friend", "report.pdf", 2048, FileTransState.NotStart);
                tops.Add(control.TotalHeight);
                render.AddChatItemAudio("m4", "me", 30, "voice");
                tops.Add(control.TotalHeight);

                chat.Paint();

                // A friend's body starts at x 64; mine end at x 436 (surface 500 less margins and avatar).
                var expected = new (ChatMessageType type, string id, int x, System.Drawing.Color color)[]
                {
                    (ChatMessageType.TextEmotion, "m1", 68, RenderSettings.TextBackColor),
                    (ChatMessageType.Image, "m2", 430, System.Drawing.Color.Red),
                    (ChatMessageType.File, "p1", 64, RenderSettings.ButtonBackColor),
                    (ChatMessageType.AudioMessage, "m4", 430, RenderSettings.TextBackColor4Me),
                };
                List<(ChatMessageType, string)> clicked = new List<(ChatMessageType, string)>();
                render.ChatItemClicked += (type, id) => clicked.Add((type, id));
                for (int i = 0; i < expected.Length; i++)
                {
                    Assert.True(tops[i + 1] > tops[i]);
                    SKColor drawn = surface.GetPixel(expected[i].x, tops[i] + 4);
                    Assert.Equal((expected[i].color.R, expected[i].color.G, expected[i].color.B, (byte)255), (drawn.Red, drawn.Green, drawn.Blue, drawn.Alpha));
                    // The gap left above each item (after the first) is empty.
                    Assert.True(i == 0 || surface.GetPixel(expected[i].x, tops[i] - 2).Alpha == 0);

                    control.MouseDown(new System.Drawing.Point(expected[i].x, tops[i] + 4));
                    Assert.Equal((expected[i].type, expected[i].id), clicked[clicked.Count - 1]);
                }
                Assert.Equal(4, clicked.Count);
            }
        }

        [Fact]
        public void AVoiceItemFromEitherSideDrawsItsIconInsideItsBubble()
        {
            using (Chat chat = new Chat(200))
            {
                chat.Render.AddChatItemAudio("m1", "friend", 30, "voice");
                chat.Render.AddChatItemAudio("m2", "me", 30, "voice");
                chat.Paint();
                // A friend's body starts at x 64 and mine end at x 436; a bubble's tail reaches 7 px beyond.
                for (int y = 0; y < 200; y++)
                {
                    for (int x = 0; x < 500; x++)
                    {
                        Assert.True((x >= 64 - 7 && x <= 436 + 7) || chat.Surface.GetPixel(x, y).Alpha == 0, "drawn at " + x + "," + y);
                    }
                }
            }
        }

        [Fact]
        public void TextCopiedFromAMessageWithAnEmotionHoldsTheEmotionCodeNotItsMark()
        {
            using (Chat chat = new Chat(200))
            {
                int top = chat.Control.TotalHeight;
                chat.Render.AddChatItemText("m1", "friend", "hello[001]world");
                chat.Paint();
                // A right click on the bubble selects its whole text, as the copy menu uses it.
                chat.Control.RightClick(new System.Drawing.Point(70, top + 4));
                chat.Paint();
                string selected = chat.Render.GetSelectedText();
                Assert.StartsWith("hello", selected);
                Assert.EndsWith("world", selected);
                Assert.Contains("001", selected);
                Assert.DoesNotContain("\u25CF", selected);
            }
        }

        /// <summary>
        /// A renderer made by ChatRenderFactory on a 500-pixel-wide surface, painted once before
        /// any message arrives, as the control does.
        /// </summary>
        private sealed class Chat : IDisposable
        {
            public readonly SurfaceControl Control;
            public readonly IChatRender Render;
            public readonly SKBitmap Surface;
            private readonly SKCanvas canvas;
            private readonly CPF.Drawing.DrawingContext drawingContext;

            public Chat(int height)
            {
                this.Control = new SurfaceControl(new System.Drawing.Size(500, height));
                this.Render = ChatRenderFactory.CreateChatRender(new DataProvider(), this.Control, "me", "friend", false);
                this.Surface = new SKBitmap(500, height);
                this.canvas = new SKCanvas(this.Surface);
                this.drawingContext = new CPF.Drawing.DrawingContext(this.canvas);
                this.Paint();
            }

            public void Paint()
            {
                this.canvas.Clear(SKColors.Transparent);
                this.Render.Render(this.drawingContext);
            }

            public void Dispose()
            {
                this.canvas.Dispose();
                this.Surface.Dispose();
            }
        }

        private static byte[] Png(int width, int height, SKColor color)
        {
            using (SKBitmap bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(color);
                using (SKImage image = SKImage.FromBitmap(bitmap))
                using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }

        private class SurfaceControl : IChatControl
        {
            public SurfaceControl(System.Drawing.Size size)
            {
                this.RenderSize = size;
            }

            public int TotalHeight { get; private set; }
            public System.Drawing.Size RenderSize { get; }
            public event Action<System.Drawing.Point> WhenMouseMove;
            public event Action<System.Drawing.Point> WhenMouseLeave;
            public event Action<bool, System.Drawing.Point> WhenMouseDown;
            public event Action<bool, System.Drawing.Point> WhenMouseUp;
            public event Action<System.Drawing.Size> RenderSurfaceSizeChanged;
            public event Action<int> RenderSurfaceYScrollChanged;

            public void MouseDown(System.Drawing.Point point)
            {
                this.WhenMouseDown(true, point);
            }

            public void RightClick(System.Drawing.Point point)
            {
                this.WhenMouseDown(false, point);
                this.WhenMouseUp(false, point);
            }

            public void InvalidateSurface()
            {
            }

            public void SetRenderTotalHeight(int totalHeight)
            {
                this.TotalHeight = totalHeight;
            }
        }

        private class DataProvider : IRenderDataProvider
        {
            private readonly Dictionary<int, object> emotions = new Dictionary<int, object> { { 1, CPF.Drawing.Image.FromBuffer(Png(16, 16, SKColors.Yellow)) } };

            public string GetSpeakerDisplayName(string speakerID) { return speakerID; }
            public string GetUserName(string userID) { return userID; }
            public object GetUserHeadImage(string userID) { return null; }
            public object GetImageOfFileType(string fileExtendName) { return null; }
            public object GetImageOfSendFailed() { return null; }
            public object GetImageOfVideoCall() { return null; }
            public object GetImageOfAudioCall() { return null; }
            public string GetFilePathToSave(string fileName) { return fileName; }
            public Dictionary<int, object> GetEmotions() { return this.emotions; }
        }
    }
}
