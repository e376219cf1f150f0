using System;

namespace Velrinex.Core.Utilities
{
    /// <summary>
    /// Cell-text normalization for value comparison across the Velrinex
    /// dispatchers and tests. Trims the cached when the cell's
    /// .Text is captured before an xlTextValues write, because Excel's
    /// word-wrap reflow inserts surrounding whitespace into the cached text
    /// that wasn't in the underlying value.
    ///
    /// Trim set is Excel's wrap-insertion whitespace: regular space, tab,
    /// LF, CR, plus the six Unicode whitespace-likes Excel emits when
    /// reflowing wrapped values onto new lines (NBSP, NNBSP, thin space,
    /// ZWSP, figure space, word joiner). We deliberately don't use String.Trim() with
    /// no args — that'd eat user-intentional leading/trailing spaces in
    /// values like "  abc", which would silently change semantics on the
    /// restore.
    /// </summary>
    public static class CellTextNormalizer
    {
        /// <summary>
        /// Only these ten characters are stripped, and only from the ends; interior whitespace and
        /// other Unicode spaces are kept, so a value that differs only inside still compares
        /// unequal.
        /// </summary>
        private static readonly char[] TrimChars = new[]
        {
            ' ', '\t', '\n', '\r',
            '\u00A0',  // NBSP
            '\u202F',  // NNBSP
            '\u2009',  // thin space
            '\u200B',  // ZWSP
            '\u2007',  // figure space
            '\u2060'   // word joiner
        };

        /// <summary>
        /// Trim Excel's wrap-insertion whitespace from a cached cell-text
        /// snapshot. Returns "" if input is null/empty (safer than null
        /// for downstream comparisons).
        /// </summary>
        public static string Normalize(string raw)
        {
            // Null and empty both come back as "", so a null snapshot and an empty cell compare
            // equal in IsEqualNormalized.
            if (string.IsNullOrEmpty(raw)) return "";
            return raw.Trim(TrimChars);
        }

        /// <summary>
        /// Convenience: compare two cell-text values after normalizing
        /// both sides. Most callers want this rather than calling
        /// Normalize twice.
        /// </summary>
        public static bool IsEqualNormalized(string a, string b)
        {
            // Ordinal comparison: case and culture both matter, so "ABC" and "abc" are different
            // after normalizing.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }
    }
}
