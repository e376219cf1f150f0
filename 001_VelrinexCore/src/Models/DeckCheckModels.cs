/*
 * Enumerations that classify deck check findings by category and severity.
 */
namespace Velrinex.Core.Models
{
    public enum DeckCheckCategory
    {
        Formatting,
        Layout,
        Content,
        Grammar,
        Branding,
        Charts,
        Images
    }

    public enum DeckCheckSeverity
    {
        /// <summary>
        /// Values start at one, so ascending numeric order lists Critical first.
        /// </summary>
        Critical = 1,
        Major = 2,
        Minor = 3
    }
}
