namespace Velrinex.PowerPoint
{
    /// <summary>
    /// Global access point for the add-in instance
    /// </summary>
    internal static class Globals
    {
        /// <summary>
        /// Null until something assigns it. Callers must be able to handle null.
        /// </summary>
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
