/*
 * Adds a DrawString extension for WPF DrawingContext that builds an untrimmed FormattedText in a
 * fixed typeface, current UI culture and left-to-right flow, and draws it at the given point.
 */
using System.Windows;
using System.Windows.Media;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    public static class   ExpandMethod
    {
        public static void DrawString(this System.Windows.Media.DrawingContext g,string textToFormat,double emSize,System.Windows.Media.Brush foreground,Point origin)
        {
            // FormattedText rejects null text, so null is drawn as empty.
            if (textToFormat == null)
                textToFormat = "";
            FormattedText f = new FormattedText(textToFormat, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface("微软雅黑"), emSize, foreground);
            f.Trimming = TextTrimming.None;
            g.DrawText(f, origin);
        }
    }
}
