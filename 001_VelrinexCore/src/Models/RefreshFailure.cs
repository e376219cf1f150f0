using System;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// One failed link update encountered during a refresh pass, so users see
    /// which link broke and why, not just a count. Diagnostic context
    /// (slide/shape/link/cell/sheet/workbook) makes "which one broke"
    /// answerable without re-running.
    /// </summary>
    public sealed class RefreshFailure
    {
        public int SlideIndex { get; set; }
        public string SlideName { get; set; }
        public string ShapeName { get; set; }
        /// <summary>
        /// Nullable, so a failure not tied to one link can leave this unset rather than pretend to
        /// index 0.
        /// </summary>
        public int? LinkIndex { get; set; }
        public string LinkKind { get; set; }

        public string SourceWorkbook { get; set; }
        public string SourceSheet { get; set; }
        public string SourceCell { get; set; }
        public string ErrorMessage { get; set; }
        public string ExceptionType { get; set; }
        public DateTime TimestampUtc { get; set; }

        public RefreshFailure()
        {
            // String fields start as "" so reports can print every field without null checks. The
            // time is UTC.
            TimestampUtc = DateTime.UtcNow;
            LinkKind = "";
            SlideName = "";
            ShapeName = "";
            SourceWorkbook = "";
            SourceSheet = "";
            SourceCell = "";
            ErrorMessage = "";
            ExceptionType = "";
        }
    }
}
