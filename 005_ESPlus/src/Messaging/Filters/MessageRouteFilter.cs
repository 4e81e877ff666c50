/*
 * Abstract processor that checks a message header's type and either hands the message to a
 * subclass hook or returns it untouched. Both passes do nothing unless the invert flag is set.
 * When it is set, a type that passes IsAllowed goes to OnAccepted on the backward pass and to
 * OnRejected on the forward pass. IsAllowed reads the allowed or blocked list that matches the
 * mode, so that list must be set before the mode is used.
 */
using System.Collections.Generic;
using AEntqiudPIfPRFVFidS;
using MessageModels;

namespace Messaging.Filters
{
    internal abstract partial class MessageRouteFilter : IProcessor
    {
        private bool invert;
        private IList<int> allowedTypes;
        private IList<int> blockedTypes;
        private RouteMode mode;

        /// <summary>
        /// Subclass hook called on the backward pass for an allowed type; its return value replaces
        /// the message.
        /// </summary>
        protected abstract Message OnAccepted(Message message);

        protected abstract Message OnRejected(Message message);

        public Message ProcessBackward(Message message)
        {
            if (!invert)
            {
                return message;
            }

            // Types that IsAllowed refuses come back unchanged and never reach either hook.
            if (!IsAllowed(message.Header.MessageType))
            {
                return message;
            }

            return OnAccepted(message);
        }

        public Message ProcessForward(Message message)
        {
            if (!invert)
            {
                return message;
            }

            if (!IsAllowed(message.Header.MessageType))
            {
                return message;
            }

            return OnRejected(message);
        }

        private bool IsAllowed(int messageType)
        {
            // The default mode allows every type without reading either list.
            if (mode == default(RouteMode))
            {
                return true;
            }

            // Example: with AllowList and allowed types {3, 7}, type 7 is allowed and type 5 is
            // not.
            if (mode == RouteMode.AllowList)
            {
                foreach (int type in allowedTypes)
                {
                    if (type == messageType)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Any other mode treats blockedTypes as a deny list; an empty list allows every type.
            foreach (int type in blockedTypes)
            {
                if (type == messageType)
                {
                    return false;
                }
            }

            return true;
        }

        public bool GetInvert()
        {
            return invert;
        }

        public void SetInvert(bool value)
        {
            invert = value;
        }

        public void SetAllowedTypes(IList<int> value)
        {
            allowedTypes = value ?? new List<int>();
        }

        public RouteMode GetMode()
        {
            return mode;
        }

        public void SetMode(RouteMode value)
        {
            mode = value;
        }

        public void SetBlockedTypes(IList<int> value)
        {
            blockedTypes = value ?? new List<int>();
        }
    }
}
