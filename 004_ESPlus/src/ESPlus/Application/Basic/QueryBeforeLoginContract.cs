/*
 * Plain data shapes with no logic: a device's client type and online flag, a pre-login query (type
 * number plus text), and its text reply.
 */
namespace ESPlus.Application.Basic
{
    public class DeviceOnOfflineContract
    {
        public SelneVex.ClientType ClientType { get; set; }

        public bool Online { get; set; }
    }

    public class QueryBeforeLoginContract
    {
        public int QueryType { get; set; }

        public string Content { get; set; }
    }

    public class ResQueryBeforeLoginContract
    {
        public string Response { get; set; }
    }
}
