using CPF.Drawing;
using ChatPanel;
using EmotionTextRendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelneVex.Extensions.ChatRendering
{
    public class ChatRenderFactory
    {
        /// <summary>
        /// Uses an EmotionTextRenderer built from the provider's emotions as the text renderer; the
        /// overload below takes a caller-supplied ISysRender instead.
        /// </summary>
        public static IChatRender CreateChatRender(IRenderDataProvider provider, IChatControl ctrl, string myID, string destID, bool isGroup)
        {
            var chatRender = new EmotionTextRenderer(provider.GetEmotions());
            ChatRenderer renderBase = new ChatRenderer();
            renderBase.Inject(chatRender, provider, ctrl, myID, destID, isGroup);
            return renderBase;
        }
        public static IChatRender CreateChatRender(ISysRender sysRender, IRenderDataProvider provider, IChatControl ctrl, string myID, string destID, bool isGroup)
        {
            ChatRenderer renderBase = new ChatRenderer();
            renderBase.Inject(sysRender, provider, ctrl, myID, destID, isGroup);
            return renderBase;
        }
        static WinRenderType winRenderType;
        public static string ParseEmotionRichText(string richText, out Dictionary<uint, uint> emotionDic)
        {
            emotionDic = new Dictionary<uint, uint>();
            if (richText.Contains('[') && richText.Contains(']'))
            {
                Dictionary<uint, uint> emotionStartDic = new Dictionary<uint, uint>();

                // Scans from the end so each replacement only shortens text after i, which leaves
                // i valid as an index into the original string for every earlier match.
                for (int i = richText.Length - 1; i >= 0; i--)
                {
                    if (richText[i] == '[')
                    {
                        // Only a bracket followed by exactly three characters and a closing
                        // bracket is treated as a candidate code.
                        bool flag = i + 4 < richText.Length ? richText[i + 4] == ']' : false;
                        if (flag)
                        {
                            bool flag2 = int.TryParse(richText.Substring(i + 1, 3), out var value);
                            if (!flag2)
                            {
                                value = -1;
                            }
                            // Codes that fail to parse, or that parse as negative such as "-12",
                            // are left in the text.
                            bool flag3 = value > -1;
                            if (flag3)
                            {
                                emotionStartDic.Add((uint)i, (uint)value);
                                richText = richText.Remove(i, 5);
                                richText = richText.Insert(i, "\u0003");
                            }
                        }
                    }
                }
                List<uint> keyList = emotionStartDic.Keys.ToList();
                keyList.Sort((a, b) => a.CompareTo(b));
                for (int i = 0; i < keyList.Count; i++)
                {
                    uint key = keyList[i];
                    emotionDic.Add(key - (uint)i * 4, emotionStartDic[key]);
                }
            }
            return richText;
        }
        public static string ConstructEmotionRichText(string originText, Dictionary<uint, uint> emotionDic)
        {
            // A null or empty map returns the text unchanged.
            if (emotionDic != null && emotionDic.Count > 0)
            {
                List<uint> emotionIndexList = emotionDic.Keys.ToList();
                emotionIndexList.Sort((a, b) => a.CompareTo(b));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < emotionIndexList.Count; i++)
                {
                    // Copies the text between the previous marker and this one, then writes the
                    // code in place of the character at the key index, padded to three digits, so
                    // 5 becomes "[005]".
                    uint startIndex = i == 0 ? 0 : emotionIndexList[i - 1] + 1;
                    uint length = emotionIndexList[i] - startIndex;
                    string subString = originText.Substring((int)startIndex, (int)length);
                    sb.Append(subString);
                    sb.Append("[" + emotionDic[emotionIndexList[i]].ToString().PadLeft(3, '0') + "]");
                    if (i == emotionIndexList.Count - 1)
                    {
                        //将emotionIndexList[i]的后面内容添加进sb
                        startIndex = emotionIndexList[i] + 1;
                        length = (uint)originText.ToCharArray().Count() - startIndex;
                        subString = originText.Substring((int)startIndex, (int)length);
                        sb.Append(subString);
                    }
                }
                originText = sb.ToString();
            }
            return originText;
        }
        /// <summary>
        /// Each frame is a clone of the decoded image with Index set to its frame number, the
        /// frame's delay read as milliseconds, and the full image size. The source image is
        /// disposed after the loop. Any exception during decoding yields null.
        /// </summary>
        public static GifImage GetGifImageFromBuffer(byte[] buffer)
        {
            GifImage result = null;
            try
            {
                using (Image sourceImage = Image.FromBuffer(buffer))
                {
                    GifImage gifImage = new GifImage();
                    for (int index = 0; index < sourceImage.FrameCount; index++)
                    {
                        GifFrame gifFrame = new GifFrame
                        {
                            Delay = TimeSpan.FromMilliseconds(sourceImage.FrameDelay[index]),
                            Width = sourceImage.Width,
                            Height = sourceImage.Height
                        };
                        Image frameImage = sourceImage.Clone() as Image;
                        frameImage.Index = (uint)index;
                        gifFrame.Img = frameImage;
                        gifImage.Frames.Add(gifFrame);
                    }
                    result = gifImage;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }
    }
}
