namespace Messaging
{
    /// <summary>
    /// The values the customize outter addresses and reports with.
    /// </summary>
    internal static class GlobalConst
    {
        /// <summary>
        /// The server's own ID: information sent to it goes to the server's handler.
        /// </summary>
        public static readonly string STR_SERVER_NAME = ResourceCipher.StringTable.Get(2232);

        public const string STR_SENDING_FAILED = "The connection to the server is broken; sending failed.";

        /// <summary>
        /// {0} is the target, {1} the information type.
        /// </summary>
        public const string STR_RECEIVED_NO_RESPONSE_CONTTACT = "{0} returned no response to information type {1}.";
    }
}
