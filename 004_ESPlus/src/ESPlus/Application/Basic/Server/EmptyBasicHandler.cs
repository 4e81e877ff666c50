using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic.Server
{
    /// <summary>
    /// 空的基础业务处理实现
    /// </summary>
    public class EmptyBasicHandler:IBasicHandler
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EmptyBasicHandler(){}


        #region 业务处理接口成员


        /// <summary>
        /// 验证某用户的身份信息，以便确定是否允许连接至该服务端
        /// </summary>
        /// <param name="clientType">客户端类型，用于兼容不同构架的客户端</param>
        /// <param name="systemToken">客户端连接时的系统令牌(预留)</param>
        /// <param name="userID">用户公共ID</param>
        /// <param name="password">用户提交过来的登录密码</param>
        /// <param name="failureCause">若验证失败，验证错误原因(如返回true,则此值可为null)</param>
        /// <returns>合法的用户返回true</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool VerifyUser(SelneVex.ClientType clientType, string systemToken, string userID, string password, out string failureCause)
        {
            // The out parameter must be assigned before returning, and the interface allows null
            // here because verification never fails in this handler.
            failureCause = null;
            // Every user is accepted whatever the client type, token, user ID or password, so any
            // connection attempt succeeds, including ones with a null or empty password.
            return true;
        }

        /// <summary>
        /// 登录前，由客户发起的查询请求，以便向用户提供一些开放的信息。
        /// </summary>
        /// <param name="clientAddr">客户的IP地址、操作系统等信息</param>
        /// <param name="queryType">查询类型</param>
        /// <param name="query">查询内容</param>
        /// <returns>返回查询结果</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string HandleQueryBeforeLogin(SelneVex.AgileIPE clientAddr, int queryType, string query)
        {
            // Every query type and content gets a null result, so clients must handle a missing
            // answer before login.
            return null;
        }


        #endregion

    }
}
