namespace Relay.Subscriptions
{
    using ESBasic.Collections;
    using System;
    using System.Collections.Generic;

    internal class UserRouter
    {
        private SortedArray<string> userIDs;

        public bool IsTrackable(string userID)
        {
            bool result;
            if (string.IsNullOrEmpty(userID))
            {
                result = false;
            }
            else if (userID == EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714))
            {
                result = false;
            }
            else if (!userID.StartsWith(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(1444)))
            {
                result = false;
            }
            else
            {
                result = !this.userIDs.Contains(userID);
            }
            return result;
        }

        public void Add(string userID)
        {
            if (string.IsNullOrEmpty(userID) || this.userIDs.Contains(userID))
            {
                return;
            }
            this.userIDs.Add(userID);
        }

        public void Remove(string userID)
        {
            if (!string.IsNullOrEmpty(userID))
            {
                this.userIDs.Remove(userID);
            }
        }

        public List<string> GetAll()
        {
            return this.userIDs.GetAll();
        }
    }
}
