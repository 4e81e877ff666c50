// Stand-in for the CPF UI framework's image type (CPF.Drawing.Image), written from the chat renderer's callers.
// An encoded picture (PNG, JPEG, GIF ...) decoded with SkiaSharp; Index picks the frame of an animated one.

using System;
using SkiaSharp;

namespace CPF.Drawing
{
    public class Image : IDisposable
    {
        private readonly byte[] data;
        private SKBitmap bitmap;
        private uint index;

        private Image(byte[] data, int frameCount, int[] frameDelay, float width, float height)
        {
            this.data = data;
            this.FrameCount = frameCount;
            this.FrameDelay = frameDelay;
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Reads an encoded picture; throws ArgumentException when the bytes are no picture.
        /// </summary>
        public static Image FromBuffer(byte[] buffer)
        {
            using (SKCodec codec = SKCodec.Create(new SKMemoryStream(buffer)))
            {
                if (codec == null)
                {
                    throw new ArgumentException("The buffer holds no picture that can be decoded.");
                }
                SKCodecFrameInfo[] frames = codec.FrameInfo;
                int frameCount = Math.Max(1, frames.Length);
                int[] frameDelay = new int[frameCount];
                for (int i = 0; i < frames.Length; i++)
                {
                    frameDelay[i] = frames[i].Duration;
                }
                return new Image(buffer, frameCount, frameDelay, codec.Info.Width, codec.Info.Height);
            }
        }

        public int FrameCount { get; }

        /// <summary>
        /// How long each frame is shown, in milliseconds.
        /// </summary>
        public int[] FrameDelay { get; }

        public float Width { get; }

        public float Height { get; }

        /// <summary>
        /// The frame drawn; changing it drops the decoded frame.
        /// </summary>
        public uint Index
        {
            get
            {
                return this.index;
            }
            set
            {
                this.index = value;
                this.Dispose();
            }
        }

        public object Clone()
        {
            return new Image(this.data, this.FrameCount, this.FrameDelay, this.Width, this.Height) { index = this.index };
        }

        internal SKBitmap GetBitmap()
        {
            if (this.bitmap == null)
            {
                using (SKCodec codec = SKCodec.Create(new SKMemoryStream(this.data)))
                {
                    SKImageInfo info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                    SKBitmap frame = new SKBitmap(info);
                    codec.GetPixels(info, frame.GetPixels(), new SKCodecOptions((int)this.index));
                    this.bitmap = frame;
                }
            }
            return this.bitmap;
        }

        public void Dispose()
        {
            if (this.bitmap != null)
            {
                this.bitmap.Dispose();
                this.bitmap = null;
            }
        }
    }
}
