using System;
using System.Collections.Generic;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Thrown when a linked value has drifted from where it was expected.
    /// Carries the last known value.
    /// </summary>
    public class LinkDriftException : ApplicationException
    {
        public string LastValue { get; }

        public LinkDriftException(string lastValue, string message)
            : base(message)
        {
            // The last value is stored as text as it was, so it can be shown or compared after the
            // drift.
            LastValue = lastValue;
        }
    }

    /// <summary>
    /// Thrown when the saved value occurs in more than one position, so a single match
    /// cannot be trusted. Carries the colliding positions.
    /// </summary>
    public class AmbiguousLinkException : ApplicationException
    {
        public string LastValue { get; }
        public IReadOnlyList<int> Positions { get; }

        public AmbiguousLinkException(string lastValue, IReadOnlyList<int> positions, string message)
            : base(message)
        {
            LastValue = lastValue;
            // The list is kept as passed, not copied.
            Positions = positions;
        }
    }

    /// <summary>
    /// Thrown when refreshing a link fails. Carries which link and source failed and
    /// wraps the underlying exception.
    /// </summary>
    public class LinkRefreshException : ApplicationException
    {
        public int LinkIndex { get; }
        public string SourceCell { get; }
        public string SourceSheet { get; }

        public LinkRefreshException(int linkIndex, string sourceSheet, string sourceCell, string message, Exception inner)
            : base(message, inner)
        {
            LinkIndex = linkIndex;
            // Null sheet and cell become empty strings, so readers never see null there.
            SourceSheet = sourceSheet ?? "";
            SourceCell = sourceCell ?? "";
        }
    }
}
