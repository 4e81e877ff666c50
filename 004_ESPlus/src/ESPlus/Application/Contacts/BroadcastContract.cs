using SelneVex;

namespace ESPlus.Application.Contacts
{
    /// <summary>
    /// A broadcast to the members of a group, relayed by the server.
    /// </summary>
    public class BroadcastContract
    {
        public BroadcastContract()
        {
        }

        public BroadcastContract(string groupID, int informationType, byte[] content, string tag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            this.GroupID = groupID;
            this.InformationType = informationType;
            this.Content = content;
            this.Tag = tag;
            this.ActionTypeOnChannelIsBusy = actionTypeOnChannelIsBusy;
        }

        public string GroupID { get; set; }
        public int InformationType { get; set; }
        public byte[] Content { get; set; }
        public string Tag { get; set; }
        public ActionTypeOnChannelIsBusy ActionTypeOnChannelIsBusy { get; set; }
    }
}
