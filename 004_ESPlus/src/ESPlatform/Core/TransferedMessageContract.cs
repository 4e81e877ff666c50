using System;

namespace ESPlatform.Core
{
    /// <summary>
    /// Command.The message transfered between devices via server.
    /// </summary>
    public class TransferedMessageContract
    {
        private byte[] msg;
        /// <summary>
        /// The content of the message.
        /// </summary>
        public byte[] Msg
        {
            get { return msg; }
            // Only the array reference is stored, so later changes to the caller's array show
            // here.
            set { msg = value; }
        }

        private string destUserID;
        /// <summary>
        /// The destination LoginID.
        /// </summary>
        public string DestUserID
        {
            get { return destUserID; }
            set { destUserID = value; }
        }

        private bool post;
        /// <summary>
        /// True: means need to post in the server. False: means need not post by server.
        /// </summary>
        public bool Post
        {
            get { return post; }
            set { post = value; }
        }

        private SelneVex.ActionTypeOnChannelIsBusy action;
        /// <summary>
        /// how to deal with huge message?
        /// </summary>
        public SelneVex.ActionTypeOnChannelIsBusy Action
        {
            get { return action; }
            set { action = value; }
        }
    }
}
