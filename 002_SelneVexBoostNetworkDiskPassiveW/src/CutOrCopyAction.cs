namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// A pending cut or copy in an NDiskBrowser. The browser only clears it; it offers no cut or
    /// copy yet.
    /// </summary>
    internal class CutOrCopyAction
    {
    }
}
