/*
 * Static helpers for chat layout. One scales a size so its longer side fits a limit while keeping
 * the aspect ratio. One shortens text with a trailing "..." once the renderer measures it at or
 * beyond a pixel width. One formats a send time as hour:minute, adding month and day when it is
 * not today.
 */
using System;
using System.Drawing;
using SelneVex.Extensions.ChatRendering;

namespace LayoutUtilities
{
    internal class LayoutHelper
    {
        /// <summary>
        /// 保持比例压缩图片(防止在压缩过程中不是等比压缩,造成裁剪情况)
        /// </summary>
        /// <param name="size"></param>
        /// <param name="newSize"></param>
        /// <returns></returns>
        public static Size GetResizeWidthAndHeight(Size size, int newSize)
        {
            int wY = 0;
            int hW = 0;
            Size retSize;

            // This only shrinks: a size within the limit on both sides is returned unchanged, so
            // small images are never enlarged.
            if (size.Width > newSize || size.Height > newSize)
            {
                if (size.Width > size.Height)
                {
                    wY = newSize;
                    // Landscape sizes are fitted by width, and integer division truncates the
                    // other side; for example, 800x600 with newSize 200 gives 200x150.
                    hW = (newSize * size.Height) / size.Width;
                }
                else if (size.Width <= size.Height)
                {
                    // Square and portrait sizes are fitted by height; for example, 300x600 with
                    // newSize 200 gives 100x200.
                    hW = newSize;
                    wY = (newSize * size.Width) / size.Height;
                }

                retSize = new Size(wY, hW);
            }
            else
            { 
                return size;
            }


            return retSize;
        }

        public static string WrapText(IRender render, string someString, int desiredFontHeight, int desiredLength)
        {
            string tempString = "";
            Size predSize;
            if (string.IsNullOrEmpty(someString))
            {
                return string.Empty;
            }


            // The whole string is measured first, and text narrower than desiredLength is returned
            // as is.
            predSize = render.ComputeStringRenderSize(someString, desiredFontHeight);
            if (predSize.Width < desiredLength)
            {
                return someString;
            }

            char[] stringChars = someString.ToCharArray();
            for (int i = 0; i < stringChars.Length-1; i++)
            {
                // The prefix grows one character at a time and is re-measured after each addition.
                tempString += stringChars[i].ToString();

                predSize = render.ComputeStringRenderSize(tempString, desiredFontHeight);

                if (predSize.Width >= desiredLength)
                {
                    // Once the prefix reaches the width, its last two characters are dropped
                    // before "..." is appended; Math.Max keeps the length at zero or more for very
                    // short prefixes.
                    tempString = tempString.Substring(0, Math.Max(0, tempString.Length - 2));
                    tempString += "...";
                    someString = tempString;
                    break;
                }

            }

            return tempString;
        }

        public static string FormatTimestamp(DateTime sendtime)
        {
            string time_string;

            DateTime now = DateTime.Now;

            // The send time's date fields are compared against the local clock's current date.
            if (sendtime.Year == now.Year && sendtime.Month == now.Month && sendtime.Day == now.Day)
            {
                //当天
                time_string = String.Format("{0}:{1}", sendtime.Hour, sendtime.Minute);
            }
            else
            {
                time_string = string.Format("{0}月{1}日 {2}:{3}", sendtime.Month, sendtime.Day, sendtime.Hour, sendtime.Minute);
            }

            return time_string;
        }
    }
}
