namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Type of statistical line to draw on a chart.
    /// </summary>
    public enum StatLineType
    {
        /// <summary>
        /// Draw a line at the arithmetic mean (average) of the values.
        /// </summary>
        Average,
        
        /// <summary>
        /// Draw a line at the median of the values.
        /// </summary>
        Median,
        
        /// <summary>
        /// Draw a line at a user-specified custom value.
        /// </summary>
        Custom
    }
    
    /// <summary>
    /// What to show in the stat line label.
    /// </summary>
    public enum StatLineLabelContents
    {
        /// <summary>
        /// Show both the label text and the value.
        /// </summary>
        LabelAndValue,
        
        /// <summary>
        /// Show only the label text.
        /// </summary>
        LabelOnly,
        
        /// <summary>
        /// Show only the formatted value.
        /// </summary>
        ValueOnly,
        
        /// <summary>
        /// Show no label (just the line).
        /// </summary>
        None
    }
}
