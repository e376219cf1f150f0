namespace Velrinex.Excel.Services
{

    /// <summary>
    /// Data search operators.
    /// </summary>
    public enum DataSearchOperator
    {
        /// <summary>
        /// Implicit values run 0 to 5, and DataValidation is the default.
        /// </summary>
        DataValidation, FilteredData, Tables, QueryTables, PivotTables, ChartSeriesData
    }
}
