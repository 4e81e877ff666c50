/*
 * Provides chat layout helpers: fitting a size inside a square bound while keeping its aspect
 * ratio, shortening text to a pixel width measured by an IRender, and formatting a timestamp
 * relative to the current local time. The methods are static and independent of one another.
 */
using System;
using System.Drawing;

namespace SelneVex.Extensions.ChatRendering
{
    public class ChatRenderHelper
    {
        /// <summary>
        /// The longer side is set to maxSize and the other is scaled with integer division, even
        /// when both sides already fit, so small sizes are enlarged. For example, 200x100 with 100
        /// gives 100x50, and 50x25 with 100 also gives 100x50. Square sizes return maxSize on both
        /// sides.
        /// </summary>
        public static Size GetBitmapMaxSize(Size originSize, int maxSize)
        {
            int budgetWidth = maxSize;
            int budgetHeight = maxSize;
            if (originSize.Width > maxSize && originSize.Height <= maxSize)
            {
                budgetHeight = maxSize * originSize.Height / originSize.Width;
            }
            else if (originSize.Width <= maxSize && originSize.Height > maxSize)
            {
                budgetWidth = maxSize * originSize.Width / originSize.Height;
            }
            else
            {
                bool widthMax = originSize.Width > originSize.Height;
                if (widthMax)
                {
                    budgetHeight = maxSize * originSize.Height / originSize.Width;
                }
                else
                {
                    budgetWidth = maxSize * originSize.Width / originSize.Height;
                }
            }
            return new Size(budgetWidth, budgetHeight);
        }

        /// <summary>
        /// The while loop runs at most once. Null or empty text gives an empty string, and text
        /// narrower than maxWidth is returned as is. Otherwise characters are added one at a time
        /// until the width reaches maxWidth, then the last two are dropped and ".." is appended. If
        /// no prefix short of the final character reaches it, the text minus its last character is
        /// returned without dots.
        /// </summary>
        public static string LimitText(IRender sysRender, string text, int fontSize, int maxWidth)
        {
            string tempStr = string.Empty;
            while (!string.IsNullOrEmpty(text))
            {
                Size textSize = sysRender.ComputeStringRenderSize(text, fontSize);
                if (textSize.Width >= maxWidth)
                {
                    tempStr = string.Empty;
                    char[] chars = text.ToCharArray();
                    for (int i = 0; i < chars.Length - 1; i++)
                    {
                        tempStr += chars[i].ToString();
                        textSize = sysRender.ComputeStringRenderSize(tempStr, fontSize);
                        if (textSize.Width >= maxWidth)
                        {
                            tempStr = tempStr.Substring(0, Math.Max(0, tempStr.Length - 2));
                            tempStr += "..";
                            break;
                        }
                    }
                    break;
                }
                tempStr = text;
                break;
            }
            return tempStr;
        }

        /// <summary>
        /// Same-day times show only hour and minute, while any other date adds month 月 and day 日.
        /// The "0" format does not pad, so 9:05 renders as "9:5".
        /// </summary>
        public static string GetTimeString(DateTime dt)
        {
            string displayTimeText;
            var time = DateTime.Now;
            bool isSameYear = dt.Year == time.Year;
            if (isSameYear)
            {
                bool isSameMonth = dt.Month == time.Month;
                if (isSameMonth)
                {
                    bool isSameDay = dt.Day == time.Day;
                    if (isSameDay)
                    {
                        displayTimeText = dt.Hour.ToString("0") + ":" + dt.Minute.ToString("0");
                    }
                    else displayTimeText = dt.Month.ToString("0") + "月" + dt.Day.ToString("0") + "日" + dt.Hour.ToString("0") + ":" + dt.Minute.ToString("0");
                }
                else displayTimeText = dt.Month.ToString("0") + "月" + dt.Day.ToString("0") + "日" + dt.Hour.ToString("0") + ":" + dt.Minute.ToString("0");
            }
            else displayTimeText = dt.Month.ToString("0") + "月" + dt.Day.ToString("0") + "日" + dt.Hour.ToString("0") + ":" + dt.Minute.ToString("0");
            return displayTimeText;
        }
    }
}
