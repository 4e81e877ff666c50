/*
 * Progress states from NotStart at 0 to Disrupted at 3; the observable reports one through
 * ProgressState.
 */
namespace SelneVex
{
    public enum ProgressState { NotStart, Progressing, Completed, Disrupted }
}
