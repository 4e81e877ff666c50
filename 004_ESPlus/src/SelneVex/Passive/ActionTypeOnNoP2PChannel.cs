/*
 * Choices when no P2P channel exists; TransferByServer is 0.
 */
namespace SelneVex.Passive
{
    public enum ActionTypeOnNoP2PChannel { TransferByServer, Discard }
}
