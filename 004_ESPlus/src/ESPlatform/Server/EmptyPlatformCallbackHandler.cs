/*
 * Callback handler that ignores every broadcast and information message and answers every query
 * with null.
 */
namespace ESPlatform.Server
{
    /// <summary>
    /// 它什么也不做
    /// </summary>
    public class EmptyPlatformCallbackHandler : IPlatformCallbackHandler
	{
		public void HandleBroadcast(string sourceServerID, int informationType, byte[] info)
		{
		}

		public void HandleInformation(string sourceServerID, int informationType, byte[] info)
		{
		}

		public byte[] HandleQuery(string sourceServerID, int informationType, byte[] info)
		{
            // A query handled here always yields null, never an empty array.
            return null;
		}
	}
}
