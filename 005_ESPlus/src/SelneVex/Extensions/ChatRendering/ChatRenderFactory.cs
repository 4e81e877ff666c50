/*
 * Builds chat renderers, and converts between bracketed emotion codes in rich text and a map from
 * positions to emotion IDs. Both factory overloads create a ChatRenderer and initialize it with
 * the provider, control, both IDs and the group flag. One overload supplies a new
 * EmotionChatRenderer built from the provider's emotions, and the other uses a caller-supplied
 * system renderer. ParseEmotionRichText takes tokens of the form [NNN] out of the text and records
 * their adjusted positions. ConstructEmotionRichText takes a text and such a map and writes
 * zero-padded tokens back at the mapped positions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using App.Chat;
using ChatRenderingImpl;
using EmbeddedTextCodec;

namespace SelneVex.Extensions.ChatRendering
{
    public class ChatRenderFactory
    {
        public static IChatRender CreateChatRender(IRenderDataProvider provider, IChatControl ctrl, string myID, string destID, bool isGroup)
        {
            EmotionChatRenderer render = new EmotionChatRenderer(provider.GetEmotions());
            ChatRenderer srender = new ChatRenderer();
            srender.Initialize(render, provider, ctrl, myID, destID, isGroup);
            
            return srender;
        }

        /// <summary>
        /// 创建丰富格式的ChatRender。
        /// </summary>
        /// <param name="sysRender">系统消息Chat Render，系统会采用与Local消息一样的方式展示系统消息。</param>
        /// <param name="provider"></param>
        /// <param name="ctrl"></param>
        /// <param name="myID"></param>
        /// <param name="destID"></param>
        /// <param name="isGroup"></param>
        /// <returns></returns>
        public static IChatRender CreateChatRender(ISysRender sysRender, IRenderDataProvider provider, IChatControl ctrl, string myID, string destID, bool isGroup)
        {
            ChatRenderer srender = new ChatRenderer();
            srender.Initialize(sysRender, provider, ctrl, myID, destID, isGroup);

            return srender;
        }

        /// <summary>
        /// 解析富文本中的emotionID,最终返回不含emotionID的富文本，同时返回emotionID在富文本中的位置。
        /// </summary>
        /// <param name="richText"></param>
        /// <param name="emotionDic"></param>
        /// <returns></returns>
        public static string ParseEmotionRichText(string richText, out Dictionary<uint, uint> emotionDic)
        {
            // emotionDic is always assigned, and it stays empty when the text lacks '[' or ']' or
            // holds no valid token.
            emotionDic = new Dictionary<uint, uint>();

            if (richText.Contains('[') && richText.Contains(']'))
            {
                Dictionary<uint, uint> indexDic = new Dictionary<uint, uint>(); ;
                // Scanning runs from the end, so replacing a token does not shift the indices of
                // brackets not yet visited, and each stored i is the token's index in the input.
                for (int i = richText.Length - 1; i >= 0; i--)
                {
                    if (richText[i] == '[')
                    {
                        // A token needs ']' exactly four characters after '['; the three
                        // characters between them are parsed as an integer, and non-numeric or
                        // negative contents are left in place.
                        bool isValid = i + 4 < richText.Length ? true : false;

                        if (isValid && richText[i + 4] == ']')
                        {
                            //检查锁定格式内是否有数字，如果有则是表情，否则跳过，继续往前遍历
                            int eId = -1;
                            if (!int.TryParse(richText.Substring(i + 1, 3), out eId))
                            {
                                eId = -1;
                            }

                            if (eId > -1)
                            {
                                indexDic.Add((uint)i, (uint)eId);
                                richText = richText.Remove(i, 5);
                                // The five-character token is replaced by the embedded string read
                                // here.
                                richText = richText.Insert(i, EmbeddedTextLoader.ReadEmbeddedString(15250));
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                }

                var keyList = indexDic.Keys.ToList();
                keyList.Sort((a, b) => { return a.CompareTo(b); });
                for (int i = 0; i < keyList.Count; i++)
                {
                    // The i-th key in ascending order is moved back by 4 * i, so tokens found at 2
                    // and 10 produce keys 2 and 6.
                    emotionDic.Add((uint)((uint)keyList[i] - i * 4), indexDic[keyList[i]]);
                }
            }


            return richText;
        }


        public static string ConstructEmotionRichText(string originText, Dictionary<uint, uint> emotionDic)
        {
            // A null or empty map returns the text unchanged.
            if (emotionDic != null && emotionDic.Count > 0)
            {
                List<uint> keyList = emotionDic.Keys.ToList<uint>();
                keyList.Sort((a, b) => { return a.CompareTo(b); });

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < keyList.Count; i++)
                {
                    // Each slice runs from just after the previous key up to the current key, so
                    // the character at each key position is dropped and replaced by the bracketed
                    // ID; for example, "aXbY" with {1:5, 3:12} gives "a[005]b[012]".
                    uint index = i == 0 ? 0 : keyList[i - 1] + 1;
                    uint length = keyList[i] - index;

                    string textSlice = originText.Substring((int)index, (int)length);
                    builder.Append(textSlice);
                    // IDs are zero-padded to three digits, which matches the token width that
                    // ParseEmotionRichText reads.
                    builder.Append("[" + emotionDic[keyList[i]].ToString().PadLeft(3, '0') + "]");

                    if (i == keyList.Count - 1)
                    {
                        // After the last key, the rest of the text past that position is appended.
                        index = keyList[i] + 1;
                        length = (uint)originText.Count() - index;
                        textSlice = originText.Substring((int)index, (int)length);
                        builder.Append(textSlice);
                    }
                }

                originText = builder.ToString();
            }

            return originText;
        }
    }
}
