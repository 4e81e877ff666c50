using System;

namespace SelneVex
{
    /// <summary>
    /// The licence check of the TCP accept engine. No licence is held here, so it refuses:
    /// IsValid is false, MaxConnectionCount is 0 and Verify throws.
    /// </summary>
    internal static class AuthorizationVerifier
    {
        public static bool IsValid
        {
            get { return false; }
        }

        public static int MaxConnectionCount
        {
            get { return 0; }
        }

        public static void Verify()
        {
            throw new Exception("No valid licence: this engine may not accept connections.");
        }
    }
}
