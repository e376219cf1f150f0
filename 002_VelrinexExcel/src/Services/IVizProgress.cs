using Velrinex.Core;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Interface for progress reporting and cancellation polling
    /// during long-running operations.
    /// </summary>
    public interface IVizProgress
    {
        /// <summary>
        /// Returns true if the user has requested cancellation (e.g. pressed Esc).
        /// </summary>
        bool IsCancelled { get; }

        /// <summary>
        /// Reports generic progress during a scan or search operation.
        /// </summary>
        /// <param name="phase">Phase name (e.g. "Snapshot", "CF Scan", "Search").</param>
        /// <param name="done">Items completed.</param>
        /// <param name="total">Total items, or 0 if unknown.</param>
        void Report(string phase, int done, int total);
    }
}
