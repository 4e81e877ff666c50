/*
 * Lifecycle of a progress: not started, progressing, completed, or disrupted.
 */
namespace SelneVex
{
    public enum ProgressState
    {
        NotStart, Progressing, Completed, Disrupted
    }
}
