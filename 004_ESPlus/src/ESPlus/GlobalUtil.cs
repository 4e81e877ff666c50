namespace ESPlus
{
    /// <summary>
    /// Settings shared by every engine of the process. Set them before an engine is made.
    /// </summary>
    public static class GlobalUtil
    {
        private static string authorizedUser;
        private static string authorizedPassword;

        /// <summary>
        /// The user the licence checks test; it grants nothing by itself.
        /// </summary>
        internal static string AuthorizedUser
        {
            get { return authorizedUser; }
        }

        internal static string AuthorizedPassword
        {
            get { return authorizedPassword; }
        }

        /// <summary>
        /// The longest message, header included, that an engine sends or takes: 200 MB, as the
        /// platform's AcmsBaseInfo states. Blobs and file packages are cut below it.
        /// </summary>
        public static int MaxLengthOfMessage
        {
            get { return 200 * 1024 * 1024; }
        }

        /// <summary>
        /// Sets the longest user ID a header carries, which sets the header's layout.
        /// </summary>
        public static void SetMaxLengthOfUserID(byte maxLength)
        {
            Messaging.Packets.MessagePacket.ComputeLayout(maxLength);
        }

        /// <summary>
        /// Keeps the licensed user and password for the licence checks.
        /// </summary>
        public static void SetAuthorizedUser(string user, string password)
        {
            authorizedUser = user;
            authorizedPassword = password;
        }
    }
}
