/*
 * Shares one lazily created object that UI code uses to get sender names and file-type icons from
 * handlers the host attaches. It also finds file suffixes, checks URLs and opens files. Until
 * GetSenderName or GetFileTypeImg is attached, the lookups return an empty string or null.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    public sealed class Common
    {
        public static Common Instance
        {
            get { return lazy.Value; }
        }
        /// <summary>
        /// The constructor is private, so the only instance is the one Instance hands out.
        /// </summary>
        Common()
        {

        }

        public event ESBasic.Func<string, String> GetSenderName;
        internal String GetUserName(String userID)
        {
            String name = string.Empty;
            if(!string.IsNullOrEmpty(userID) && this.GetSenderName!=null)
            {
                name =  this.GetSenderName(userID);
            }
            return name;
        }

        public event ESBasic.Func<String, ImageSource> GetFileTypeImg;
        internal ImageSource GetFileImg(string suffix)
        {
            ImageSource img = null;
            if(this.GetFileTypeImg!= null)
            {
                img = this.GetFileTypeImg(suffix);
            }
            return img;
        }

        internal String GetFileSuffix(String realPath)
        {
            int point = realPath.LastIndexOf(".");

            // Takes the text after the last dot, so "a/b.txt" gives "txt"; with no dot, point is
            // -1 and the whole path comes back.
            string suffix = realPath.Substring(point + 1, realPath.Length - point - 1);
            return suffix;
        }

        internal bool IsHttpUrl(String url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // Any "https" address also starts with "http", so the first test already covers both.
            return url.ToLower().StartsWith("http")||url.ToLower().StartsWith("https");
        }

        public void OpenFileOrUrl(String url)
        {
            System.Diagnostics.Process.Start(url);
        }

        private static readonly Lazy<Common> lazy = new Lazy<Common>(() => new Common());       
    }
}
