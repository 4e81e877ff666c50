/*
 * Maps each server token to the ID of the first server that presented it, so later callers with
 * the same token are sent to that same server. Lookup, removal and snapshot all share one
 * ObjectManager, and a token stays bound until RemoveToken drops it.
 */
using System.Collections.Generic;
using System.Linq;
using ESBasic.Threading;
using ESBasic.ObjectManagement.Managers;
using System.Runtime.CompilerServices;
using ESPlatform.Core;

namespace ESPlatform.Platform
{
    public class ServerTokenAssigner : IServerTokenAssigner
    {
        private ESBasic.ObjectManagement.Managers.ObjectManager<string, string> tokenServerMap = new ESBasic.ObjectManagement.Managers.ObjectManager<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetServerIDByToken(string sourceServerID, string serverToken)
        {
            string a;
            // On a miss, the caller's own ID is stored and returned. For example, token T from
            // server A and then from server B yields A both times.
            while ((a = tokenServerMap.Get(serverToken)) == null)
            {
                tokenServerMap.Add(serverToken, sourceServerID);
                return sourceServerID;
            }
            return a;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveToken(string serverToken)
        {
            tokenServerMap.Remove(serverToken);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<string, string> GetAllServerTokens()
        {
            return tokenServerMap.ToDictionary();
        }
    }
}
