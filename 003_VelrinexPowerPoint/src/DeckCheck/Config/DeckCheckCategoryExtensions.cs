/*
 * Maps each DeckCheckCategory value to its displayed label, as an extension method on the enum.
 */
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>Extension methods for <see cref="DeckCheckCategory"/>.</summary>
    public static class DeckCheckCategoryExtensions
    {
        public static string ToDisplayName(this DeckCheckCategory category)
        {
            switch (category)
            {
                case DeckCheckCategory.Formatting:              return "Formatting";
                case DeckCheckCategory.Template:                return "Template";
                case DeckCheckCategory.Layout:                  return "Layout";
                case DeckCheckCategory.Content:                 return "Content";
                // Punctuation is the one listed value whose label differs from its enum name.
                case DeckCheckCategory.Punctuation:             return "Punctuation / Grammar / Spelling";
                // Other values, including undefined numeric casts, fall back to the member name or
                // the number.
                default:                                        return category.ToString();
            }
        }
    }
}
