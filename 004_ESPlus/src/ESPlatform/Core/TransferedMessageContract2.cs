using System;
using System.Collections.Generic;

namespace ESPlatform.Core
{
    /// <summary>
    /// Command.The message transfered to multiple devices.
    /// </summary>
    public class TransferedMessageContract2
    {
        public TransferedMessageContract2()
        {
        }

        /// <summary>
        /// Fields are set from the arguments as given, and nothing is validated. A null list leaves
        /// DestLoginIDList null.
        /// </summary>
        public TransferedMessageContract2(byte[] _msg, List<string> _destLoginIDList, bool _post, SelneVex.ActionTypeOnChannelIsBusy ac)
        {
            destLoginIDList = new List<string>();

            msg = _msg;
            // The caller's list is kept by reference, so adding or removing IDs afterwards changes
            // this contract's destinations.
            destLoginIDList = _destLoginIDList;
            post = _post;
            action = ac;
        }

        private byte[] msg;
        /// <summary>
        /// The content of the message.
        /// </summary>
        public byte[] Msg
        {
            get { return msg; }
            // Only the array reference is stored; there is no copy.
            set { msg = value; }
        }

        private List<string> destLoginIDList;
        /// <summary>
        /// The destination LoginID.
        /// </summary>
        public List<string> DestLoginIDList
        {
            get { return destLoginIDList; }
            set { destLoginIDList = value; }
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
