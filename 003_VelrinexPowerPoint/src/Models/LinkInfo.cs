/*
 * Holds one link found in the presentation: its slide and shape identifiers, source workbook,
 * sheet and range, status, last refresh time and export format. The constructor starts each
 * instance as Valid, with LastRefreshed at DateTime.MinValue and empty error and link-type
 * strings, so callers set only the fields they found.
 */
using System;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Read-only listing of a single link as discovered in the presentation.
    /// </summary>
    public class LinkInfo
    {
        public string LinkId { get; set; }
        public int SlideNumber { get; set; }
        public string ShapeName { get; set; }
        public string ShapeId { get; set; }
        /// <summary>Numeric shape ID.</summary>
        public int ShapeNumericId { get; set; }
        public string LinkType { get; set; }

        public string SourceWorkbook { get; set; }
        public string SourceSheet { get; set; }
        public string SourceRange { get; set; }
        public LinkStatus Status { get; set; }
        public DateTime LastRefreshed { get; set; }
        public string ExportFormat { get; set; }

        // Optional detail
        public string ErrorMessage { get; set; }

        public LinkInfo()
        {
            Status = LinkStatus.Valid;
            LastRefreshed = DateTime.MinValue;
            ErrorMessage = string.Empty;
            LinkType = string.Empty;
        }
    }
}
