/*
 * Data contracts that P2P clients and the server exchange. They cover logon with a client's P2P
 * address and public-IP flag, lookups of another user's address, the server's view of a client's
 * public endpoint, probe notifications, channel reports, PMTU acknowledgements and an encoded
 * vacancy body. Each class only holds values: there is no validation, and most offer a
 * parameterless constructor next to a filling one. The handler in the session handler file reads
 * P2PLogonContract and ReqUserDataContract bodies and answers with PublicIPEResponseContract and
 * ResUserDataContract.
 */
using SelneVex;
using SelneVex.Server.UserManagement;
using ESBasic.Loggers;
using System;

using System.Net.Sockets;

namespace ESPlus.Application.P2PSession
{
    #region Bildirg_Help4TCP
    /// <summary>
    /// Logon body. The handler stores P2PAddress for the sending user and, only when IsPublicIP is
    /// true, passes that flag on to its message sender.
    /// </summary>
    public class P2PLogonContract
    {
        /// <summary>
        /// Leaves the address unset and IsPublicIP false, so an unfilled logon is treated as not
        /// public.
        /// </summary>
        public P2PLogonContract()
        {
        }

        public P2PLogonContract(SelneVex.Server.UserManagement.P2PAddress p2pAddress, bool isPublicIP)
        {
            this.p2pAddress = p2pAddress;
            this.isPublicIP = isPublicIP;
        }

        private SelneVex.Server.UserManagement.P2PAddress p2pAddress;
        /// <summary>
        /// P2P终端对外的地址
        /// </summary>
        public SelneVex.Server.UserManagement.P2PAddress P2PAddress
        {
            get { return p2pAddress; }
            set { p2pAddress = value; }
        }

        private bool isPublicIP;
        /// <summary>
        /// 客户端是否被分配了公网IP
        /// </summary>
        public bool IsPublicIP
        {
            get { return isPublicIP; }
            set { isPublicIP = value; }
        }
    }


    /// <summary>
    /// Pairs a user ID with that user's public P2P address and client type, and serves as the base
    /// of ResUserDataContract.
    /// </summary>
    [Serializable]
    public class UserAddressInfo
    {

        /// <summary>
        /// 用户ID
        /// </summary>
        private string userID;
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        /// <summary>
        /// 用户公网端的P2P地址。
        /// </summary>
        private P2PAddress p2pAddress;
        public P2PAddress P2PAddress
        {
            get { return p2pAddress; }
            set { p2pAddress = value; }
        }

        /// <summary>
        /// An auto-property, unlike the field-backed members around it. It stays at its default
        /// unless a caller sets it.
        /// </summary>
        public ClientType ClientType { get; set; }
    }

    /// <summary>
    /// Request for a friend's address. The handler reads only FriendID from it.
    /// </summary>
    public class ReqUserDataContract
    {
        public ReqUserDataContract()
        {
        }

        public ReqUserDataContract(string friendID, ClientType clientType)
        {
            this.friendID = friendID;
            this.ClientType = clientType;
        }

        /// <summary>
        /// 请求的好友ID
        /// </summary>
        private string friendID;
        public string FriendID
        {
            get { return friendID; }
            set { friendID = value; }
        }

        public ClientType ClientType { get; set; }
    }

    /// <summary>
    /// Reply to ReqUserDataContract, built from the request's FriendID and the stored P2P address.
    /// </summary>
    public class ResUserDataContract : UserAddressInfo
    {
        public ResUserDataContract()
        {
        }

        /// <summary>
        /// Fills the inherited properties. The handler uses an object initializer instead and
        /// leaves ClientType at its default.
        /// </summary>
        public ResUserDataContract(string userID, ClientType clientType, P2PAddress p2pAddress)
        {
            this.UserID = userID;
            this.ClientType = clientType;
            this.P2PAddress = p2pAddress;
        }
    }

    /// <summary>
    /// Public endpoint as the server sees the client's connection, split into IP text and port.
    /// </summary>
    public class PublicIPEResponseContract
    {
        public PublicIPEResponseContract()
        {
        }

        public PublicIPEResponseContract(string ip, int publicPort)
        {
            this.ip = ip;
            this.publicPort = publicPort;
        }

        private string ip;
        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        private int publicPort;
        public int PublicPort
        {
            get { return publicPort; }
            set { publicPort = value; }
        }
    }

    /// <summary>
    /// Carries two endpoints and has no constructor, so callers set both properties directly.
    /// </summary>
    public class ReceiveP2PProbeNotifyContract
    {
        private SelneVex.AgileIPE sourceIPE;
        public SelneVex.AgileIPE SourceIPEndPoint
        {
            get { return sourceIPE; }
            set { sourceIPE = value; }
        }

        private SelneVex.AgileIPE endingIPE;
        public SelneVex.AgileIPE EndingIPEndPoint
        {
            get { return endingIPE; }
            set { endingIPE = value; }
        }
    }
    #endregion



    /// <summary>
    /// Names the peer user at the vacancy being reported.
    /// </summary>
    public class P2PChannelReportContract
    {
        /// <summary>
        /// 漏洞处的对方用户ID
        /// </summary>
        private string destUserID;
        public string DestUserID
        {
            get { return destUserID; }
            set { destUserID = value; }
        }
    }

    public class PMTUTestAckContract
    {
        public PMTUTestAckContract()
        {
        }

        /// <summary>
        /// A ushort limits the reported path MTU to 0 to 65535.
        /// </summary>
        public PMTUTestAckContract(ushort pmtu)
        {
            this.pmtu = pmtu;
        }

        private ushort pmtu;
        public ushort Pmtu
        {
            get { return pmtu; }
            set { pmtu = value; }
        }
    }

    /// <summary>
    /// 预期空缺的终端连接UDP通道的请求。
    /// </summary>
    public class ExpectedVacancyBodyContract
    {
        public ExpectedVacancyBodyContract()
        {
        }

        /// <summary>
        /// Keeps the caller's array reference without copying it, so later changes to that array
        /// show through Buff.
        /// </summary>
        public ExpectedVacancyBodyContract(byte[] buff)
        {
            this.buff = buff;
        }

        /// <summary>
        /// 经过编码后的EUDPTMessageCoding.ExpectedVacancyBody
        /// </summary>
        private byte[] buff;
        public byte[] Buff
        {
            get { return buff; }
            set { buff = value; }
        }
    }
}
