/*
 * Logon response with no state of its own. Both constructors forward straight to
 * LogonFullResponse, the second passing the result, failure cause and three feature flags through
 * in order.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class ResLogonContract : LogonFullResponse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ResLogonContract() : base()
        { 
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ResLogonContract(LogonResult result, string failureCause, bool P2P, bool group, bool useAsP2PServer)
            : base(result, failureCause, P2P, group, useAsP2PServer)
        {
        }

    }
}
