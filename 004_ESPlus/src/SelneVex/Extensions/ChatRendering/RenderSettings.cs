/*
 * Holds process-wide chat rendering settings as static fields: fonts, sizes, spacing and colors,
 * read directly by rendering types such as LinkLabel. The static constructor fills in defaults.
 * TextFontSize is the one setting with logic, recomputing emotion sizes, the referenced-text font
 * size, icon spacing and the small, tiny and base font sizes from the value given. PickBackColor
 * and PickFontColor choose between the paired 4Me and plain text colors by a flag.
 */
using System.Drawing;

namespace SelneVex.Extensions.ChatRendering
{
    public class RenderSettings
    {
        public static string TtfResourceDirPath;
        internal static bool UseTtfResources;
        internal static Size MediumEmotionSize;
        internal static int EmotionPadding;
        internal static int MaxLineWidth;
        internal static int LineSpacing;
        internal static int MinFontSize;
        internal static Color SecondaryColor;
        internal static int TitleFontSize;
        internal static string DefaultFontName;
        internal static int BaseFontSize;
        internal static int MaxWidth;
        internal static Color BorderColor;
        internal static Color MutedColor;
        internal static int SmallFontSize;
        internal static int TinyFontSize;
        internal static Size LargeEmotionSize;
        internal static Color BackgroundColor;
        internal static Color HighlightColor;
        internal static Color AlternateBackColor;
        internal static Color HeaderBackColor;
        internal static Color BorderLightColor;
        internal static Color PanelColor;
        internal static Color HoverBackColor;
        internal static Color SeparatorColor;
        internal static Color AccentColor;
        public static Color TextBackColor4Me;
        public static Color TextBackColor;
        public static Size TextEmotionSize;
        public static Color TextFontColor;
        public static Color TextFontColor4Me;
        public static string TextFontName;
        private static int textFontSize;
        internal static Color DisabledColor;
        internal static int ReplyFontSize;
        internal static Color ButtonBackColor;
        internal static Color ContentBackColor;
        internal static Color ContentTextColor;
        internal static Color LinkColor;
        internal static Color ScrollBarColor;
        internal static Color CaptionColor;
        internal static Color ActiveLinkColor;
        internal static Color OnlineColor;
        internal static int IconSpacing;
        internal static Color WarningColor;
        public static Color ReferencedTextBackColor;
        public static Color ReferencedTextFontColor;
        public static int ReferencedTextFontSize;
        public static Size ReferencedTextEmotionSize;
        internal static int ReferencedImageMaxSize;
        internal static Color ShadowColor;

        public static int TextFontSize
        {
            get
            {
                return RenderSettings.textFontSize;
            }
            // Each derived value follows from the new size by integer arithmetic. For 15: emotion
            // side 15*6/5 = 18, referenced font 11, referenced emotion 18-6 = 12, icon spacing 13,
            // small 14, tiny 12, base 15, the same values the static constructor assigns. For 16:
            // 96/5 rounds down to 19, so the referenced emotion side is 13.
            set
            {
                RenderSettings.textFontSize = value;
                int num = RenderSettings.textFontSize * 6 / 5;
                RenderSettings.TextEmotionSize = new Size(num, num);
                // Not clamped: a size of 4 gives a referenced font size of 0, and smaller sizes go
                // negative.
                RenderSettings.ReferencedTextFontSize = RenderSettings.textFontSize - 4;
                int num2 = num - 6;
                RenderSettings.ReferencedTextEmotionSize = new Size(num2, num2);
                RenderSettings.IconSpacing = RenderSettings.textFontSize - 2;
                RenderSettings.SmallFontSize = RenderSettings.textFontSize - 1;
                RenderSettings.TinyFontSize = RenderSettings.textFontSize - 3;
                // TitleFontSize, ReplyFontSize and MinFontSize are not derived here and keep their
                // own values.
                RenderSettings.BaseFontSize = RenderSettings.textFontSize;
            }
        }

        /// <summary>
        /// Returns TextBackColor4Me when the flag is true, otherwise TextBackColor. PickFontColor
        /// pairs the same way, so the defaults give white text on the blue background and black
        /// text on white.
        /// </summary>
        internal static Color PickBackColor(bool a)
        {
            return a ? RenderSettings.TextBackColor4Me : RenderSettings.TextBackColor;
        }

        internal static Color PickFontColor(bool a)
        {
            return a ? RenderSettings.TextFontColor4Me : RenderSettings.TextFontColor;
        }

        /// <summary>
        /// Holds no instance state; every setting is static, so all instances and callers share one
        /// set of values.
        /// </summary>
        public RenderSettings()
        {
        }

        /// <summary>
        /// Runs once, before the class is first used, so a setting assigned elsewhere afterwards
        /// replaces the value given here.
        /// </summary>
        static RenderSettings()
        {
            RenderSettings.TtfResourceDirPath = "";
            RenderSettings.UseTtfResources = true;
            // MediumEmotionSize and LargeEmotionSize are fixed and do not follow TextFontSize.
            RenderSettings.MediumEmotionSize = new Size(32, 32);
            RenderSettings.EmotionPadding = 3;
            RenderSettings.MaxLineWidth = 20;
            RenderSettings.LineSpacing = 20;
            RenderSettings.MinFontSize = 10;
            RenderSettings.SecondaryColor = Color.Gray;
            RenderSettings.TitleFontSize = 16;
            // DefaultFontName and TextFontName come from the same lookup with the same argument,
            // so they start equal.
            RenderSettings.DefaultFontName = ResourceCipher.StringTable.nyHasm2uXY(16974);
            RenderSettings.BaseFontSize = 15;
            RenderSettings.MaxWidth = 180;
            RenderSettings.BorderColor = Color.Black;
            RenderSettings.MutedColor = Color.Gray;
            RenderSettings.SmallFontSize = 14;
            RenderSettings.TinyFontSize = 12;
            RenderSettings.LargeEmotionSize = new Size(52, 52);
            RenderSettings.BackgroundColor = Color.FromArgb(255, 237, 237, 237);
            RenderSettings.HighlightColor = Color.FromArgb(255, 255, 255, 255);
            RenderSettings.AlternateBackColor = Color.FromArgb(255, 247, 247, 247);
            RenderSettings.HeaderBackColor = Color.FromArgb(255, 247, 247, 247);
            RenderSettings.BorderLightColor = Color.FromArgb(255, 231, 231, 231);
            RenderSettings.PanelColor = Color.FromArgb(255, 255, 255, 255);
            RenderSettings.HoverBackColor = Color.FromArgb(255, 242, 242, 242);
            RenderSettings.SeparatorColor = Color.FromArgb(255, 178, 178, 178);
            RenderSettings.AccentColor = Color.GreenYellow;
            RenderSettings.TextBackColor4Me = Color.FromArgb(255, 42, 156, 255);
            RenderSettings.TextBackColor = Color.White;
            RenderSettings.TextEmotionSize = new Size(18, 18);
            RenderSettings.TextFontColor = Color.Black;
            RenderSettings.TextFontColor4Me = Color.White;
            RenderSettings.TextFontName = ResourceCipher.StringTable.nyHasm2uXY(16974);
            // Assigned to the field, not the property, so the derived sizes here are set from
            // their own literals rather than computed.
            RenderSettings.textFontSize = 15;
            RenderSettings.DisabledColor = Color.Gray;
            RenderSettings.ReplyFontSize = 12;
            RenderSettings.ButtonBackColor = Color.FromArgb(255, 237, 237, 237);
            RenderSettings.ContentBackColor = Color.White;
            RenderSettings.ContentTextColor = Color.Black;
            RenderSettings.LinkColor = Color.DarkBlue;
            RenderSettings.ScrollBarColor = Color.FromArgb(255, 211, 211, 211);
            RenderSettings.CaptionColor = Color.Gray;
            RenderSettings.ActiveLinkColor = Color.Blue;
            RenderSettings.OnlineColor = Color.FromArgb(255, 78, 197, 32);
            RenderSettings.IconSpacing = 13;
            // The three-argument FromArgb takes red, green and blue with full opacity, as for
            // ReferencedTextFontColor.
            RenderSettings.WarningColor = Color.FromArgb(255, 201, 14);
            RenderSettings.ReferencedTextBackColor = Color.LightSkyBlue;
            RenderSettings.ReferencedTextFontColor = Color.FromArgb(58, 54, 53);
            RenderSettings.ReferencedTextFontSize = 11;
            RenderSettings.ReferencedTextEmotionSize = new Size(12, 12);
            RenderSettings.ReferencedImageMaxSize = 100;
            RenderSettings.ShadowColor = Color.Black;
        }
    }
}
