/*
 * Links an ID to a server ID as two plain settable strings.
 */
namespace ESPlatform.Core
{
    public class UserServerContract
    {
        public string ID
        {
            get;
            set;
        }

        public string ServerID
        {
            get;
            set;
        }
    }
}
