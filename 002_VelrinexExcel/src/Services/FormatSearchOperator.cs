/*
 * Declares the format search operators, grouped by the cell property they test. No values are
 * assigned, so each member's number is its position counted from zero (ConditionalFormatting is 0,
 * FontBold is 1). Inserting a member mid-list shifts the number of every member after it.
 */
namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Format search operators.
    /// </summary>
    public enum FormatSearchOperator
    {
        // Conditional Formatting
        ConditionalFormatting,

        // Font Style
        FontBold, FontNotBold, FontItalicized, FontNotItalicized,
        FontUnderlined, FontNotUnderlined,

        // Font Size
        FontSizeEqualTo, FontSizeNotEqualTo, FontSizeGreaterThan,
        /// <summary>
        /// Between and NotBetween test against a range with two ends, while the four size operators
        /// before them compare with one value.
        /// </summary>
        FontSizeLessThan, FontSizeBetween, FontSizeNotBetween,

        // Font Name
        FontNameEqualTo, FontNameNotEqualTo,

        // Fill
        HasFill, FillColorEqualTo,

        // Number Format
        NumberFormatMatchesSelection, NumberFormatEqualTo, NumberFormatContains,

        // Row Height
        RowHeightEqualTo, RowHeightNotEqualTo, RowHeightGreaterThan, RowHeightLessThan,

        // Column Width
        ColumnWidthEqualTo, ColumnWidthNotEqualTo, ColumnWidthGreaterThan, ColumnWidthLessThan,

        // Alignment
        VerticalAlignedTop, VerticalAlignedMiddle, VerticalAlignedBottom,
        HorizontalAlignedLeft, HorizontalAlignedCenter, HorizontalAlignedCenterAcross, HorizontalAlignedRight,
        LeftIndent, RightIndent,

        // Borders
        BordersAny, BordersTop, BordersBottom, BordersLeft, BordersRight,

        // Other
        Footnotes, MergedCells
    }
}
