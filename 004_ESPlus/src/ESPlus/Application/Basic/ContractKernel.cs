/*
 * Plain data contracts. Most wrap one or two private fields in public get/set properties, and
 * every class can be built with a public parameterless constructor; some also have a constructor
 * that sets the value up front. Nothing is checked, so null IDs, null lists and zero numbers pass
 * through as given. ResLogonContract adds no members to LogonFullResponse and only forwards its
 * constructors.
 */
using System.Collections.Generic;


namespace ESPlus.Application.Basic
{
    /// <summary>
    /// 踢人
    /// </summary>
    public class KickOutContract
    {
        private string userID;

        public KickOutContract()
        {
        }

        public KickOutContract(string userID)
        {
            // The string given here is the value UserBeKickedOut returns.
            this.userID = userID;
        }

        /// <summary>
        /// 被踢的人
        /// </summary>
        public string UserBeKickedOut
        {
            get { return userID; }
            set { userID = value; }
        }
    }

    public class QueryIPEContract
    {
        public QueryIPEContract()
        {
        }

        public QueryIPEContract(string userID)
        {
            this.userID = userID;
        }

        private string userID;

        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
    }

    public class QueryOnlineContract
    {
        public QueryOnlineContract()
        {
        }

        public QueryOnlineContract(string userID)
        {
            this.userID = userID;
        }

        private string userID;

        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
    }

    public class ResLogonContract :LogonFullResponse
    {
        public ResLogonContract()
            : base()
        {
        }

        /// <summary>
        /// All five arguments go unchanged to the LogonFullResponse constructor.
        /// </summary>
        public ResLogonContract(LogonResult result, string failureCause, bool P2P, bool group, bool useAsP2PServer)
            : base(result, failureCause, P2P, group, useAsP2PServer)
        {
        }

    }

    public class ResOnlineContract
    {
        /// <summary>
        /// Online stays false until it is set.
        /// </summary>
        private bool online;


        public bool Online
        {
            get { return online; }
            set { online = value; }
        }
    }

    public class ResUsersContract 
    {
        private System.Collections.Generic.List<string> userIDList;

        public ResUsersContract()
        {
        }

        public ResUsersContract(System.Collections.Generic.List<string> users)
            : base()
        {
            this.userIDList = new List<string>();
            // The stored reference is the caller's own list, so UserList reflects later changes to
            // that list, and a null argument leaves UserList null.
            this.userIDList = users;
        }

        public System.Collections.Generic.List<string> UserList
        {
            get { return userIDList; }
            set { userIDList = value; }
        }
    }

    public class UserIpeResContract 
    {

        private string ip;

        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        /// <summary>
        /// Port is 0 until it is set.
        /// </summary>
        private int port;

        public int Port
        {
            get { return port; }
            set { port = value; }
        }
    }


    /// <summary>
    /// 呼叫一个客户
    /// </summary>
    public class CallClientContract 
    {
        /// <summary>
        /// InstanceID defaults to 0 when it is never set.
        /// </summary>
        private int instanceID;

        public int InstanceID
        {
            get { return instanceID; }
            set { instanceID = value; }
        }
    }

    /// <summary>
    /// 通知
    /// </summary>
    public class NotifyContract 
    {
        /// <summary>
        /// Num1 and Num2 default to 0, and nothing here gives them a meaning or a range.
        /// </summary>
        private int num1;

        public int Num1
        {
            get { return num1; }
            set { num1 = value; }
        }
        private int num2;

        public int Num2
        {
            get { return num2; }
            set { num2 = value; }
        }


    }

}
