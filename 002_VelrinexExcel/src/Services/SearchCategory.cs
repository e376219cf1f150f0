namespace Velrinex.Excel.Services
{

    /// <summary>
    /// High-level search categories in the tree view.
    /// </summary>
    public enum SearchCategory
    {
        /// <summary>Text and Characters - search within cell text content.</summary>
        Text,
        /// <summary>Values - search for numeric cell values.</summary>
        Values,
        /// <summary>Dates and Times - search for date and time values.</summary>
        Dates,
        /// <summary>Formulas - search cells by formula content.</summary>
        Formulas,
        /// <summary>Formats - search by cell formatting.</summary>
        Formats,
        /// <summary>Data - search data validation, filters, tables, etc.</summary>
        Data,
        /// <summary>Ranges - search named ranges, print areas, used range, etc.</summary>
        Ranges,
        /// <summary>Comments and Replies - search modern comment threads.</summary>
        Comments,
        /// <summary>Notes - search classic cell notes.</summary>
        Notes,
        /// <summary>Numeric Inputs - identify all hardcoded constants in the workbook.</summary>
        NumericInputs,
        /// <summary>Charts - search chart objects and their properties.</summary>
        Charts,
        /// <summary>Sparklines - search sparkline groups and their properties.</summary>
        Sparklines,
        /// <summary>Shapes - search non-chart shapes by geometry and formatting.</summary>
        Shapes,
        /// <summary>Hyperlinks - search for links by type and properties.</summary>
        Hyperlinks,
        /// <summary>Explore Mode settings.</summary>
        ExploreMode
    }
}
