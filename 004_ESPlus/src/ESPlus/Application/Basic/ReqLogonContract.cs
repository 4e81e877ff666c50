namespace ESPlus.Application.Basic
{
    /// <summary>
    /// A logon request: the system token, the password and the client's licence token.
    /// </summary>
    public class ReqLogonContract
    {
        public ReqLogonContract()
        {
        }

        public ReqLogonContract(string systemToken, string password, string token)
        {
            this.SystemToken = systemToken;
            this.Password = password;
            this.Token = token;
        }

        public string SystemToken { get; set; }

        public string Password { get; set; }

        public string Token { get; set; }
    }
}
