using System;
using System.Drawing;
using System.Windows.Forms;
using ESBasic;
using ESPlus.Rapid;
using SelneVex.Server;
using SelneVex.Server.UserManagement;

namespace ESPlus.Widgets
{
    /// <summary>
    /// The server's main window: the port the engine listens on and the users online. The list is
    /// kept current from the user manager's connect and disconnect events, which arrive on the
    /// engine's threads and are handed to the UI thread.
    /// </summary>
    public class MainServerForm : Form
    {
        private RapidServerEngine rapidServerEngine;
        private Label label_port;
        private Label label_count;
        private ListBox listBox_users;

        public MainServerForm(RapidServerEngine engine)
        {
            this.rapidServerEngine = engine;

            this.label_port = new Label();
            this.label_port.Location = new Point(12, 12);
            this.label_port.AutoSize = true;
            this.label_port.Text = "Port: " + engine.Port;

            this.label_count = new Label();
            this.label_count.Location = new Point(12, 36);
            this.label_count.AutoSize = true;

            this.listBox_users = new ListBox();
            this.listBox_users.Location = new Point(12, 60);
            this.listBox_users.Size = new Size(300, 240);
            this.listBox_users.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.Text = "FTP Server";
            this.ClientSize = new Size(324, 312);
            this.Controls.Add(this.label_port);
            this.Controls.Add(this.label_count);
            this.Controls.Add(this.listBox_users);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.rapidServerEngine.UserManager.SomeOneConnected += new CbGeneric<UserData>(this.UserManager_SomeOneConnected);
            this.rapidServerEngine.UserManager.SomeOneDisconnected += new CbGeneric<UserData, DisconnectedType>(this.UserManager_SomeOneDisconnected);
            foreach (string userID in this.rapidServerEngine.UserManager.GetOnlineUserList())
            {
                this.AddUser(userID);
            }
            this.ShowCount();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            this.rapidServerEngine.Close();
        }

        void UserManager_SomeOneConnected(UserData user)
        {
            this.BeginInvoke(new CbSimple(delegate
            {
                this.AddUser(user.UserID);
                this.ShowCount();
            }));
        }

        void UserManager_SomeOneDisconnected(UserData user, DisconnectedType type)
        {
            this.BeginInvoke(new CbSimple(delegate
            {
                this.listBox_users.Items.Remove(user.UserID);
                this.ShowCount();
            }));
        }

        private void AddUser(string userID)
        {
            // A user who connected while the list was being filled is already in it.
            if (!this.listBox_users.Items.Contains(userID))
            {
                this.listBox_users.Items.Add(userID);
            }
        }

        private void ShowCount()
        {
            this.label_count.Text = "Online users: " + this.listBox_users.Items.Count;
        }
    }
}
