/*
 * Starts two servers from appSettings: a media server on OMCS_Port that relays audio and video,
 * then a signalling engine on ESF_Port, attaching a console logger to each. Settings are read and
 * parsed in order, and any exception stops the remaining steps and prints one failure line. The
 * signalling engine is created by a static field initializer, which runs before Main, so a failure
 * there is not caught by Main's try block.
 */
using ESPlus.Application.Contacts.Server;
using ESPlus.Rapid;
using OMCS;
using OMCS.Server;
using System;
using System.Configuration;

namespace Telrorix.Demos.VideoChat.Server.NetCore
{
    class Program
    {
        //服务器端，负责本demo中，信令传输
        private static IRapidServerEngine RapidServerEngine = RapidEngineFactory.CreateServerEngine();
                
        //服务器端，负责本demo中，音视频数据的转发传输，和信令传输无关
        private static IMultimediaServer MultimediaServer;
        static void Main(string[] args)
        {
            try
            {
                //物理流化引擎初始化
                GlobalUtil.SetMaxLengthOfUserID(byte.Parse(ConfigurationManager.AppSettings["MaxLengthOfUserID"])); //设置userID的长度不超过该值   
                // ESPlus.GlobalUtil gets this same AuthorizedUser and AuthorizedPassword pair
                // further down, so both servers are given one credential pair.
                GlobalUtil.SetAuthorizedUser(ConfigurationManager.AppSettings["AuthorizedUser"], ConfigurationManager.AppSettings["AuthorizedPassword"]);//设置只允许授权用户端能够连接服务器
                OMCSConfiguration conf = new OMCSConfiguration();//OMCS配制 
                DefaultUserVerifier userValidator = new DefaultUserVerifier(); //用户合法性验证器               

                MultimediaServer = MultimediaServerFactory.CreateMultimediaServer(int.Parse(ConfigurationManager.AppSettings["OMCS_Port"]), userValidator, conf, bool.Parse(ConfigurationManager.AppSettings["SecurityLogEnabled"]));
                OmcsManager omcsManager = new OmcsManager(MultimediaServer);
                    
                //框架流化引擎初始化
                ESPlus.GlobalUtil.SetAuthorizedUser(ConfigurationManager.AppSettings["AuthorizedUser"], ConfigurationManager.AppSettings["AuthorizedPassword"]);//设置只允许授权用户端能够连接服务器

                DefaultContactsManager contactsManager = new DefaultContactsManager(); //联系人管理器
                RapidServerEngine.ContactsManager = contactsManager;
                RapidServerEngine.Initialize(int.Parse(ConfigurationManager.AppSettings["ESF_Port"]), new CustomizeHandler(), new BasicHandler());
                // The contacts manager is handed to the engine before Initialize, but it receives
                // the engine's UserManager only after Initialize returns.
                contactsManager.UserManager = RapidServerEngine.UserManager;

                //设置联系人管理器通知参与者，一个参与者已经连接上服务器，这样，便于其他参与者加载该参与者的参与者信息（上线append到list集合等）
                RapidServerEngine.ContactsController.ContactsConnectedNotifyEnabled = true;

                //设置客户端登录的重复验证机制
                RapidServerEngine.UserManager.RelogonMode = SelneVex.Server.UserManagement.RelogonMode.IgnoreNew; 
                
                EsfManager esfManager = new EsfManager(RapidServerEngine);

                Console.WriteLine(string.Format("Service Started! listening on OMCS_Port :{0}  ESF_Port :{1}", ConfigurationManager.AppSettings["OMCS_Port"],
                    ConfigurationManager.AppSettings["ESF_Port"]));                   
            }
            catch (Exception exp)
            {
                // Example: a MaxLengthOfUserID of 300 makes byte.Parse throw OverflowException on
                // the first step, so neither server is created and only this line is printed.
                Console.WriteLine("启动服务失败：" + exp.Message);
            }
        }
    }
}
