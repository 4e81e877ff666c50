using System.Net;

namespace SelneVex.Core
{
    /// <summary>
    /// Where a user is connected from: the remote end point and the ID of the application server it reached.
    /// </summary>
    public class UserAddress
    {
        private IPEndPoint ipe;
        private int appServerID;

        public UserAddress(IPEndPoint ipe, int appServerID)
        {
            this.ipe = ipe;
            this.appServerID = appServerID;
        }

        public IPEndPoint IPEndPoint
        {
            get { return this.ipe; }
        }

        public int AppServerID
        {
            get { return this.appServerID; }
        }

        public override bool Equals(object obj)
        {
            UserAddress other = obj as UserAddress;
            return other != null && this.appServerID == other.appServerID && object.Equals(this.ipe, other.ipe);
        }

        public override int GetHashCode()
        {
            return (this.ipe == null ? 0 : this.ipe.GetHashCode()) ^ this.appServerID;
        }

        public override string ToString()
        {
            return string.Format("{0}@{1}", this.ipe, this.appServerID);
        }
    }
}
