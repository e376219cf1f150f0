namespace Velrinex.Excel.Services
{

    /// <summary>
    /// List of available formulas to detect.
    /// </summary>
    public enum FormulaSearchOperator
    {
        /// <summary>
        /// Implicit values run 0 to 8 in this order, and FormulaErrors is the default.
        /// </summary>
        FormulaErrors, EmptyCellReferences, PartialInputs, DirectLinks, OffSheetReferences,
        ExternalWorkbookReferences, FormulasUsingFunction, SpillRanges, ArrayFormulas
    }
}
