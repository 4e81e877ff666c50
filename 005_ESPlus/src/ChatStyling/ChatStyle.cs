/*
 * Gathers shared layout sizes, spacing, font sizes and colours for chat rendering as public static
 * fields, plus two helpers that choose between colour pairs by a flag. None of the fields are
 * readonly, so an assignment anywhere changes the value that every later reader sees. The helpers
 * read the colour fields at call time, so they follow such changes.
 */
using SelneVex.Extensions.ChatRendering;
using System.Drawing;

namespace ChatStyling
{
    /// <summary>
    /// 默认值
    /// </summary>
    internal class ChatStyle
    {
        public static int ThumbnailMaxSize = 100;
        /// <summary>
        /// Size is a struct, so a copy read from these fields can be altered without touching the
        /// shared default; only assigning through the field itself changes it.
        /// </summary>
        public static Size BadgeSize = new Size(14, 14);
        public static int FontSizeLarge = 16;
        public static Size AvatarSize = new Size(52, 52);
        public static Size SmallAvatarSize = new Size(32, 32);
        public static Size StatusIconSize = new Size(18, 18);
        public static int MaxBubbleWidth = 180;

        public static int BorderThickness = 3;
        public static int ButtonHeight = 20;


        public static int ItemSpacing = 20;
        public static int ContentPadding = 10;
        public static int IconPadding = 11;
        public static int SmallFontSize = 12;
        public static int MetaFontSize = 14;
        public static int FontSizeMedium = 14;
        public static int LineSpacing = 13;
        public static int CaptionFontSize = 12;
        public static Color SystemBubbleColor = Color.LightSkyBlue;
        public static Color PrimaryTextColor = Color.Black;
        public static Color LinkColor = Color.DarkBlue;
        /// <summary>
        /// Four-argument FromArgb takes alpha first, so each of these colours that starts with 255
        /// is fully opaque.
        /// </summary>
        public static Color HighlightBackColor = Color.FromArgb(255, 255, 255, 255);
        public static Color ChatBackColor = Color.FromArgb(255, 247, 247, 247);
        public static Color CardBackColor = Color.FromArgb(255, 255, 255, 255);
        public static Color ListBackColor = Color.FromArgb(255, 237, 237, 237);
        public static Color SecondaryTextColor = Color.Gray;
        public static Color OnlineColor = Color.FromArgb(255, 78, 197, 32);
        public static Color HoverBackColor = Color.FromArgb(255, 242, 242, 242);
        public static Color InputBackColor = Color.FromArgb(255, 237, 237, 237);
        public static Color MetaTextColor = Color.Gray;
        public static Color ButtonTextColor = Color.White;
        public static Color SubtleTextColor = Color.Gray;
        public static Color PanelBackColor = Color.FromArgb(255, 247, 247, 247);
        public static Color TitleTextColor = Color.Black;
        public static Color BorderColor = Color.FromArgb(255, 231, 231, 231);
        public static Color DividerColor = Color.FromArgb(255, 178, 178, 178);
        public static Color DisabledColor = Color.FromArgb(255, 211, 211, 211);
        public static Color PlaceholderColor = Color.Gray;
        public static Color SelfBubbleColor = Color.Blue;
        /// <summary>
        /// Three-argument FromArgb takes red, green and blue and sets alpha to 255, unlike the
        /// alpha-first calls around it.
        /// </summary>
        public static Color WarningColor = Color.FromArgb(255, 201, 14);
        public static Color ShadowColor = Color.FromArgb(58, 54, 53);
        public static Color AccentColor = Color.FromArgb(255, 42, 156, 255);
        public static Color AccentTextColor = Color.White;     
        public static Color DarkTextColor = Color.Black;
        public static Color LightTextColor = Color.White;
        public static Color TimestampColor = Color.LightSlateGray;

        /// <summary>
        /// True yields AccentColor and false yields AccentTextColor, which is white by default.
        /// </summary>
        public static Color PickAccentColor(bool a) => a ? AccentColor : AccentTextColor;

        /// <summary>
        /// True yields LightTextColor, white by default, and false yields DarkTextColor, black by
        /// default.
        /// </summary>
        public static Color PickTextColor(bool a) => a ? LightTextColor : DarkTextColor;
    }
}
