/*
 * Action when no P2P channel exists: relay through the server or discard.
 */
namespace SelneVex.Passive
{
    public enum ActionTypeOnNoP2PChannel
    {
        TransferByServer, Discard
    }
}
