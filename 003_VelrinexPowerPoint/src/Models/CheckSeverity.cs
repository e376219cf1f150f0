namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Severity of a deck-check finding. Minor, Major and Critical are aliases of Low, Medium and High.
    /// </summary>
    public enum CheckSeverity
    {
        /// <summary>
        /// Off disables a rule. Aliases share values, so Minor equals Low and ToString may return
        /// either name.
        /// </summary>
        Off = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Minor = 1,
        Major = 2,
        Critical = 3
    }
}
