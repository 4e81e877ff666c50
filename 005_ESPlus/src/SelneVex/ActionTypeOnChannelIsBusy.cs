/*
 * Actions open when a channel is busy: continue, discard, or let the code choose.
 */
namespace SelneVex
{
    public enum ActionTypeOnChannelIsBusy
    {
        Continue, Discard, AutoChoice
    }
}
