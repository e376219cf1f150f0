namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Line style for growth arrow connections.
    /// </summary>
    public enum GrowthArrowLineStyle
    {
        /// <summary>
        /// Elbow is zero, so it is the default for an unset style.
        /// </summary>
        Elbow,
        Angled,
        Flat
    }
}
