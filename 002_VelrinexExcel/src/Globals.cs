/*
 * Holds a static ThisAddIn reference, which stays null until some code assigns it.
 */
namespace Velrinex.Excel
{
    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
