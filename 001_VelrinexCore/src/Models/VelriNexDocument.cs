using System.Drawing;
using Velrinex.Core.Models;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts the stored numbers of later ones.
    /// </summary>
    public enum ExportFormat
    {
        Image,           // PNG/image export
        SVG,             // Vector format
        Table,           // Table data
        EmbeddedWorkbook, // Complete workbook
        Text             // Text export
    }

    /// <summary>
    /// Text here is a link kind, distinct from the Text export format above.
    /// </summary>
    public enum LinkType
    {
        CellRange,       // Excel cell range
        Chart,           // Excel chart or PowerPoint chart
        Text,            // PowerPoint text box
        EmbeddedWorkbook // Entire embedded workbook
    }
}
