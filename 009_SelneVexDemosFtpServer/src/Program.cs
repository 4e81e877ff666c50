/*
 * Starts a Windows Forms file server on port 4530 that stores and serves files in a FileFold
 * folder under the application base directory. Main initializes the engine with a
 * CustomizeHandler, then passes the engine's FileController to that handler. Clients send query
 * type 0 to list the folder and information type 1 to request a download. Uploads are saved into
 * the same folder, and any startup exception is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using ESPlus.Widgets;
using ESPlus.Application.FileTransfering;

using ESPlus.Application.FileTransfering.Server;
using SelneVex.Demos.Ftp.Core;
using ESPlus;
using ESPlus.Serialization;
using SelneVex.Server.UserManagement;
using System.IO;

namespace SelneVex.Demos.Ftp.Server
{
    static class Program
    {
        private static RapidServerEngine RapidServerEngine = new RapidServerEngine();

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                GlobalUtil.SetAuthorizedUser("FreeUser", "");
                // 如果需要使用文件传输, 则必须设置ICustomizeHanlder.
                CustomizeHandler handler = new CustomizeHandler();
                // 1. 初始化服务端的Engine(目标端口号为4530)
                RapidServerEngine.Initialize(4530, handler);
                // This must come after the engine is initialized, since FileController is read
                // from it. Until it runs, the handler's fileController field is null, and
                // HandleInformation would fail on it.
                handler.Initialize(RapidServerEngine.FileController);

                // Applies the IgnoreNew relogon policy when a user ID logs on again.
                RapidServerEngine.UserManager.RelogonMode = RelogonMode.IgnoreNew;

                // 2. 命令主界面启动时进入等待客户端连接状态
                MainServerForm mainForm = new MainServerForm(RapidServerEngine);
                // 3. 运行应用程序主界面
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    // 实现ESPlus.Application.CustomizeInfo.ICustomizeHandler接口
    public class CustomizeHandler : ICustomizeHandler
    {
        IFileController fileController;
        public void Initialize(IFileController controller)
        {
            fileController = controller;
            // From here on, every upload request from a client goes through the handler below.
            fileController.FileRequestReceived += new CbFileRequestReceived(fileController_FileRequestReceived);
        }

        void fileController_FileRequestReceived(string fileID, string senderID, ClientType senderType, string fileName, ulong fileLength, ESPlus.FileTransceiver.ResumedProjectItem resumedProjectItem, string comment)
        {
            //请求的文件格式：(客户端所在的绝对路径)
            //C:\a.doc

            //实际接收的文件放置的路径,名称相同。存放在FileFold文件夹中
            string recievePath = AppDomain.CurrentDomain.BaseDirectory + "FileFold" + "\\" + Path.GetFileName(fileName);

            //开始接收客户端的文件
            fileController.BeginReceiveFile(fileID, recievePath); 
        }
        
        public void HandleInformation(string sourceUserID, ClientType clientType, int informationType, byte[] info)
        {
            // Only information type 1 is a download request; any other type is ignored.
            if (informationType == 1)
            {
                DownloadContract downloadContract = CompactPropertySerializer.Default.Deserialize<DownloadContract>(info, 0);
                //客户端发送文件名的合同，仅限于二级目录
                string sendPath = AppDomain.CurrentDomain.BaseDirectory +
                   "FileFold" + "\\" + Path.GetFileName(downloadContract.FileName);
                string messageID;
                //发送文件给客户端
                fileController.BeginSendFile(sourceUserID, clientType, sendPath, null, out messageID);
            }
        }

        // 处理客户端提交的查询请求
        public byte[] HandleQuery(string sourceUserID, ClientType clientType, int informationType, byte[] info)
        {
            if (informationType == 0)
            {
                List<string> nameList = new List<string>();
                // GetFiles lists only the folder's top-level files, without subfolders.
                DirectoryInfo slaveDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "FileFold");
                FileInfo[] files = slaveDirectory.GetFiles();
                foreach (FileInfo fi in files)
                {
                    nameList.Add(fi.Name);
                }

                AllFileNamesContract allNamesContract = new AllFileNamesContract();
                allNamesContract.AllFileNamesList = nameList;
                // An empty folder yields an empty name list rather than null.
                return CompactPropertySerializer.Default.Serialize<AllFileNamesContract>(allNamesContract);
            }
            // Any query type other than 0 gets null back.
            return null;
        }
    }


}
