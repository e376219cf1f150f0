namespace Velrinex.Excel.Services
{

    /// <summary>
    /// List of available range options.
    /// </summary>
    public enum RangesSearchOperator
    {
        /// <summary>
        /// Implicit values run 0 to 9, and PrintAreas is the default.
        /// </summary>
        PrintAreas, UsedRange, NamedRanges, NamedRangesVisibleName, 
        VelrinexLinkedCells, WatchedCells, OddRows, EvenRows, OddColumns, EvenColumns
    }
}
