using System.Collections.Generic;

namespace EmotionTextRendering
{
    /// <summary>
    /// One laid-out emotion text as EmotionTextRenderer caches it: the source text and emotion map,
    /// the text to draw (each emotion replaced by its mark) with the emotions keyed by their place
    /// in that text, and the width, font name and font size it was laid out for.
    /// </summary>
    internal class EmotionTextLayout
    {
        private string sourceText;
        private Dictionary<uint, uint> sourceEmotions;
        private string renderText;
        private Dictionary<uint, uint> renderEmotions;
        private int maxWidth;
        private string fontName;
        private int fontSize;

        public EmotionTextLayout(string sourceText, Dictionary<uint, uint> sourceEmotions, string renderText, Dictionary<uint, uint> renderEmotions, int maxWidth, string fontName, int fontSize)
        {
            this.sourceText = sourceText;
            this.sourceEmotions = sourceEmotions;
            this.renderText = renderText;
            this.renderEmotions = renderEmotions;
            this.maxWidth = maxWidth;
            this.fontName = fontName;
            this.fontSize = fontSize;
        }

        public string GetRenderText()
        {
            return this.renderText;
        }

        public Dictionary<uint, uint> GetRenderEmotions()
        {
            return this.renderEmotions;
        }

        public Dictionary<uint, uint> GetSourceEmotions()
        {
            return this.sourceEmotions;
        }

        public int GetMaxWidth()
        {
            return this.maxWidth;
        }

        public string GetFontName()
        {
            return this.fontName;
        }

        public int GetFontSize()
        {
            return this.fontSize;
        }
    }
}
