/*
 * Relays custom client messages to another user and answers one kind of query. HandleInformation
 * decodes the payload as UTF-8 JSON only to read the ListenerID. It then forwards the original
 * bytes to that user under the same type. Types 0 and 1 are read as emotion-text chat and type 2
 * as image chat, and these are sent with SendBlob. Type 3 uses a plain Send, and any other type is
 * dropped.
 */
using SelneVex.EntranceDemo.Core.NetCore;
using ESPlus.Application.CustomizeInfo;
using Newtonsoft.Json;
using System;
using System.Text;

namespace SelneVex.EntranceDemo.Linux.Server
{
    public class CustomizeHandler : ICustomizeHandler
    {
        public void HandleInformation(String sourceUserID, SelneVex.ClientType clientType, Int32 informationType, Byte[] info)
        {
            //收到消息，这些消息是由客户端传递过来的用户自定义消息
            string json = Encoding.UTF8.GetString(info);

            EmotionTextChatContract obj = null;
            ImageChatContract imgObj = null;
            string listenerID = "";
            //注意，在这个示例中，约定收发双方的自定义类型一致，并且自定义消息的内容都是文本类型
            if (informationType == 0 || informationType == 1)
            {
                obj = JsonConvert.DeserializeObject<EmotionTextChatContract>(json);
                listenerID = obj.ListenerID;
            }
            else if (informationType == 2)
            {
                imgObj = JsonConvert.DeserializeObject<ImageChatContract>(json);
                listenerID = imgObj.ListenerID;
            }
            else if (informationType == 3)
            {
                var contract = JsonConvert.DeserializeObject<BaseChatContract>(json);
                // Type 3 is forwarded right here, with the raw bytes and the type number 3,
                // because the check below only covers types 0 to 2.
                Program.RapidServerEngine.CustomizeController.Send(contract.ListenerID, 3, info);
            }
            // Only types 0 to 2 set obj or imgObj, so type 3 and unknown types never reach
            // SendBlob.
            if (obj != null || imgObj != null)
            {
                Program.RapidServerEngine.CustomizeController.SendBlob(listenerID, informationType, info, 1024);
            }
        }


        public Byte[] HandleQuery(String sourceUserID, SelneVex.ClientType clientType, Int32 informationType, Byte[] info)
        {
            if (informationType == 4)
            {
                string json = Encoding.UTF8.GetString(info);
                var mathModel = JsonConvert.DeserializeObject<MathModel>(json);
                // For example, FirstAddEnd 2 and SecondAddEnd 3 give a reply of the UTF-8 text
                // "5".
                int final = mathModel.FirstAddEnd + mathModel.SecondAddEnd;
                return Encoding.UTF8.GetBytes(final.ToString());
            }
            // Any query type other than 4 gets a null reply.
            return null;
        }


    }
}
