namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// The button set of a MessageBoxWindow.
    /// </summary>
    public enum ButtonEnum
    {
        Ok,
        YesNo,
        OkCancel,
        OkAbort,
        YesNoCancel,
        YesNoAbort
    }

    /// <summary>
    /// Which button closed a MessageBoxWindow; None when it was closed otherwise. The OK button of
    /// the Ok, OkCancel and OkAbort sets reports btn_cancel.
    /// </summary>
    public enum ButtonResult
    {
        None,
        Yes,
        No,
        Cancel,
        Abort,
        btn_cancel
    }
}
