/*
 * Adds two private counters, progress and filled cells, to ProgressBar.
 */
namespace Microsoft
{
    public partial class ProgressBar
    {
        private int progress;
        private int filledCells;
    }
}
