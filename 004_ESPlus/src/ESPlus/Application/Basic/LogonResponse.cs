/*
 * Holds the outcome of a logon as plain data: a result value and a failure cause text. The derived
 * type adds three on/off switches for peer-to-peer use and group relations. Every property reads
 * and writes its field directly with no checks, so a null cause is kept as given.
 */
namespace ESPlus.Application.Basic
{
    public class LogonResponse
    {
        /// <summary>
        /// Protected so the derived constructor can set the result and cause directly rather than
        /// through the properties.
        /// </summary>
        protected LogonResult logonResult;
        protected string failureCause;

        public LogonResult LogonResult
        {
            get
            {
                return logonResult;
            }
            set
            {
                logonResult = value;
            }
        }

        public string FailureCause
        {
            get
            {
                return failureCause;
            }
            set
            {
                failureCause = value;
            }
        }
    }

    public class LogonFullResponse : LogonResponse
    {
        private bool p2pEnabled;
        private bool useAsP2PServer;
        private bool groupRelationEnabled;

        /// <summary>
        /// Leaves every flag false, the result at its default value and the cause null, to be
        /// filled in through the setters.
        /// </summary>
        public LogonFullResponse()
        {
        }

        /// <summary>
        /// Argument order puts groupRelationEnabled before useAsP2PServer, unlike the property
        /// order, so positional callers must match it.
        /// </summary>
        public LogonFullResponse(LogonResult result, string failureCause, bool p2pEnabled, bool groupRelationEnabled, bool useAsP2PServer)
        {
            this.logonResult = result;
            this.failureCause = failureCause;
            this.p2pEnabled = p2pEnabled;
            this.groupRelationEnabled = groupRelationEnabled;
            this.useAsP2PServer = useAsP2PServer;
        }

        public bool P2PEnabled
        {
            get
            {
                return p2pEnabled;
            }
            set
            {
                p2pEnabled = value;
            }
        }

        public bool UseAsP2PServer
        {
            get
            {
                return useAsP2PServer;
            }
            set
            {
                useAsP2PServer = value;
            }
        }

        public bool GroupRelationEnabled
        {
            get
            {
                return groupRelationEnabled;
            }
            set
            {
                groupRelationEnabled = value;
            }
        }
    }
}
