/*
 * Wraps MessageBoxWindow as modal prompts: ShowToolTip shows an Ok-only notice, and ShowTip asks
 * Yes/No and returns true only when ButtonResult is Yes.
 */
namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    public static class SelneVexCommonHelper
    {
        public static void ShowToolTip(string str)
        {
            MessageBoxWindow window = new MessageBoxWindow("系统提示", str, ButtonEnum.Ok);
            window.ShowDialog();
        }

        public static bool ShowTip(string str)
        {
            MessageBoxWindow window = new MessageBoxWindow("系统提示", str, ButtonEnum.YesNo);
            window.ShowDialog();
            return window.ButtonResult == ButtonResult.Yes;
        }
    }
}
