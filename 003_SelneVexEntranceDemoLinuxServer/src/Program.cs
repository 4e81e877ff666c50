/*
 * Starts the server engine on port 4530, with CustomizeHandler for custom messages and
 * BasicHandler for login. The engine gets a contacts manager, and after Initialize the engine's
 * user manager is handed to that contacts manager. Online and offline notices are then switched on
 * and the relogon mode is set. Any exception during startup is printed instead of rethrown.
 */
using ESPlus.Application.Contacts.Server;
using ESPlus.Rapid;
using System;

namespace SelneVex.EntranceDemo.Linux.Server
{
    class Program
    {
        /// <summary>
        /// This is assigned once in Main. CustomizeHandler reads it to forward messages, so it
        /// stays null until the engine has been created.
        /// </summary>
        public static IRapidServerEngine RapidServerEngine = null;
        static void Main(string[] args)
        {
            try
            {
                ESPlus.GlobalUtil.SetAuthorizedUser("FreeUser", "");//添加全局唯一用户权限码
                RapidServerEngine = RapidEngineFactory.CreateServerEngine();
                DefaultContactsManager test = new DefaultContactsManager();
                RapidServerEngine.ContactsManager = test;//进行联系人管理
                RapidServerEngine.SecurityLogEnabled = true;//启用安全日志
                RapidServerEngine.Initialize(4530, new CustomizeHandler(), new BasicHandler());//4530，用户自定义消息处理实例，基本消息处理实例

                test.UserManager = RapidServerEngine.UserManager;//进行用户管理
                RapidServerEngine.ContactsController.ContactsConnectedNotifyEnabled = true;//启用联系人上线提醒通知
                RapidServerEngine.ContactsController.ContactsDisconnectedNotifyEnabled = true;//启用联系人下线提醒通知
                RapidServerEngine.UserManager.RelogonMode = SelneVex.Server.UserManagement.RelogonMode.IgnoreNew;//设置重复登陆模式为：不允许相同账号登陆        
                Console.WriteLine(string.Format("服务启动成功，监听端口:{0}", RapidServerEngine.Port));                         
            }
            catch (Exception ex)
            {
                Console.WriteLine("启动服务失败：" + ex.Message);
            }
        }
    }
}
