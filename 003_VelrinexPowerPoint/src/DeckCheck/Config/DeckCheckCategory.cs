using Velrinex.PowerPoint.DeckCheck.Checks;
using Velrinex.PowerPoint.DeckCheck.Fixes;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// The deck-check categories rules are grouped under.
    /// </summary>
    public enum DeckCheckCategory
    {
        /// <summary>
        /// Order here sets how categories are grouped and listed.
        /// </summary>
        Formatting,
        Template,
        Layout,
        Content,
        Punctuation
    }
}
