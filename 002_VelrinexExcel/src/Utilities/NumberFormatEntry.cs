namespace Velrinex.Excel.Utilities
{
    /// <summary>
    /// One editable entry of a number-format cycle: a display name and the Excel format string
    /// </summary>
    public class NumberFormatEntry
    {
        /// <summary>
        /// Display name (e.g., "0 Dec Align")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Excel number format string
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// True when cells with this format are aligned right
        /// </summary>
        public bool AlignRight { get; set; }
    }
}
