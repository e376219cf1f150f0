namespace Velrinex.Excel.Services
{

    /// <summary>
    /// Dependency metrics for analyzing formulas.
    /// </summary>
    public enum DependencyMetric
    {
        /// <summary>
        /// Direct is zero, so it is the default metric.
        /// </summary>
        Direct,
        TotalReach,
        ReachToOutputs
    }
}
