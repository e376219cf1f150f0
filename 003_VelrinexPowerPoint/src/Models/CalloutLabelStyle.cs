namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Label style for callouts: Alphabetic, Roman or Numeric.
    /// </summary>
    public enum CalloutLabelStyle
    {
        /// <summary>
        /// Chooses the sequence used to label successive callouts.
        /// </summary>
        Alphabetic,
        Roman,
        Numeric
    }
}
