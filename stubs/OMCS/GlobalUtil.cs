// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// global settings. SetAuthorizedUser only stores the values: this stand-in has no licence service and
// checks or grants nothing.
namespace OMCS
{
    public static class GlobalUtil
    {
        private static byte maxLengthOfUserID = byte.MaxValue;

        internal static byte MaxLengthOfUserID
        {
            get { return maxLengthOfUserID; }
        }

        internal static string AuthorizedUser { get; private set; }

        internal static string AuthorizedPassword { get; private set; }

        /// <summary>
        /// A user ID longer than this many characters is refused by the multimedia server.
        /// </summary>
        public static void SetMaxLengthOfUserID(byte maxLength)
        {
            maxLengthOfUserID = maxLength;
        }

        public static void SetAuthorizedUser(string user, string password)
        {
            AuthorizedUser = user;
            AuthorizedPassword = password;
        }
    }
}
