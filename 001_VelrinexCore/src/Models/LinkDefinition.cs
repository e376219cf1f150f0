using System;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Represents a link between an Excel data source and a PowerPoint destination.
    /// Defines what data to extract, where it comes from, and where to place it in the deck.
    /// </summary>
    public class LinkDefinition
    {
        /// <summary>
        /// Unique identifier for this link.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Full file path of the source Excel workbook.
        /// </summary>
        public string SourceWorkbookPath { get; set; }

        /// <summary>
        /// Name of the named range in Excel.
        /// </summary>
        public string SourceRangeName { get; set; }

        /// <summary>
        /// Name of the Excel worksheet containing the data.
        /// </summary>
        public string SourceSheetName { get; set; }

        /// <summary>
        /// Full file path of the destination PowerPoint presentation.
        /// </summary>
        public string DestinationFile { get; set; }

        /// <summary>
        /// Zero-based index of the target slide within the PowerPoint presentation.
        /// </summary>
        public int DestinationSlideIndex { get; set; }

        /// <summary>
        /// Unique identifier of the shape on the destination slide.
        /// </summary>
        public string DestinationShapeId { get; set; }

        /// <summary>
        /// Type of link.
        /// </summary>
        public LinkType LinkType { get; set; }

        /// <summary>
        /// Export format for the linked data.
        /// </summary>
        public ExportFormat ExportFormat { get; set; }

        /// <summary>
        /// Timestamp of the last successful refresh of this link.
        /// </summary>
        public DateTime LastRefreshed { get; set; }

        /// <summary>
        /// Indicates whether the link is still valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Default width for snapshot images when exporting.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Default height for snapshot images when exporting.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Creates a new instance of LinkDefinition with default values.
        /// </summary>
        public LinkDefinition()
        {
            // A new Id is generated on each construction; Clone overwrites it to keep identity.
            Id = Guid.NewGuid();
            IsValid = true;
            LinkType = LinkType.CellRange;
            ExportFormat = ExportFormat.Image;
            // A new link counts as refreshed at creation time, in UTC.
            LastRefreshed = DateTime.UtcNow;
            // 800x600 is the snapshot size default; Validate rejects zero or negative sizes.
            Width = 800;
            Height = 600;
        }

        /// <summary>
        /// Creates a new instance of LinkDefinition with specified source and destination.
        /// </summary>
        /// <param name="sourceWorkbookPath">Path to source Excel workbook.</param>
        /// <param name="sourceSheetName">Name of the source worksheet.</param>
        /// <param name="sourceRangeName">Name of the source range.</param>
        /// <param name="destinationFile">Path to destination PowerPoint presentation.</param>
        /// <param name="destinationSlideIndex">Target slide index (zero-based).</param>
        public LinkDefinition(string sourceWorkbookPath, string sourceSheetName, string sourceRangeName,
                              string destinationFile, int destinationSlideIndex)
            : this()
        {
            SourceWorkbookPath = sourceWorkbookPath;
            SourceSheetName = sourceSheetName;
            SourceRangeName = sourceRangeName;
            DestinationFile = destinationFile;
            DestinationSlideIndex = destinationSlideIndex;
        }

        /// <summary>
        /// Validates that required fields are populated with valid data.
        /// </summary>
        /// <returns>True if the link is valid, false otherwise.</returns>
        public bool Validate()
        {
            if (Id == Guid.Empty)
                return false;
            if (string.IsNullOrWhiteSpace(SourceWorkbookPath))
                return false;
            // The sheet name is required, but SourceRangeName and DestinationShapeId are not
            // checked here.
            if (string.IsNullOrWhiteSpace(SourceSheetName))
                return false;
            if (string.IsNullOrWhiteSpace(DestinationFile))
                return false;
            // Slide index is zero-based, so 0 is valid and only negative values fail.
            if (DestinationSlideIndex < 0)
                return false;
            if (Width <= 0 || Height <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Creates a copy of this LinkDefinition.
        /// </summary>
        /// <returns>A new LinkDefinition instance with copied values.</returns>
        public LinkDefinition Clone()
        {
            return new LinkDefinition
            {
                Id = this.Id,
                SourceWorkbookPath = this.SourceWorkbookPath,
                SourceRangeName = this.SourceRangeName,
                SourceSheetName = this.SourceSheetName,
                DestinationFile = this.DestinationFile,
                DestinationSlideIndex = this.DestinationSlideIndex,
                DestinationShapeId = this.DestinationShapeId,
                LinkType = this.LinkType,
                ExportFormat = this.ExportFormat,
                LastRefreshed = this.LastRefreshed,
                IsValid = this.IsValid,
                Width = this.Width,
                Height = this.Height
            };
        }

        /// <summary>
        /// Marks this link as invalid when source is no longer available.
        /// </summary>
        public void InvalidateLink()
        {
            IsValid = false;
        }

        /// <summary>
        /// Updates the LastRefreshed timestamp to current UTC time.
        /// </summary>
        public void RefreshTimestamp()
        {
            LastRefreshed = DateTime.UtcNow;
            // A successful refresh also restores validity after InvalidateLink.
            IsValid = true;
        }

        /// <summary>
        /// Returns a string representation of this link.
        /// </summary>
        /// <returns>Formatted string with source and destination information.</returns>
        public override string ToString()
        {
            // Slide number is shown one-based, e.g. DestinationSlideIndex 0 displays as "Slide 1".
            return $"{SourceSheetName}:{SourceRangeName} -> Slide {DestinationSlideIndex + 1} ({LinkType})";
        }
    }
}
