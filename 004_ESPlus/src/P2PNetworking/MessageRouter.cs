using System.Runtime.CompilerServices;
using Monitoring;

namespace P2PNetworking
{
    /// <summary>
    /// Routes client calls through one session, one peer-to-peer channel manager and one channel
    /// selector.
    /// </summary>
    internal class MessageRouter : ChannelContext
    {
        private IChannelSelector channelSelector;
        private ChannelObserver p2pChannelManager;
        private ConnectionStatusReporter session;

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetChannelSelector(IChannelSelector selector)
        {
            // A null selector is replaced by a default instance, so later use of channelSelector
            // never sees null.
            channelSelector = selector ?? new DefaultChannelSelector();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetP2PChannelManager(ChannelObserver manager)
        {
            p2pChannelManager = manager ?? new DefaultP2PChannelManager();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetSession(ConnectionStatusReporter reporter)
        {
            // Unlike the other setters, null is stored as given here.
            session = reporter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public ConnectionStatusReporter GetSession()
        {
            return session;
        }

        public bool? Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Null means unknown: either no session is set or the session is not
                // ClientSettings.
                if (!(session is ClientSettings settings))
                {
                    return null;
                }
                return settings.Connected;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsP2PChannelExist(string userID)
        {
            // Throws if no manager has been set, since the field starts null.
            return p2pChannelManager.IsP2PChannelExist(userID);
        }
    }
}
