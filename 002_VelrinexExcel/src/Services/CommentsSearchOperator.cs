namespace Velrinex.Excel.Services
{

    /// <summary>
    /// List of available comments search operators.
    /// </summary>
    public enum CommentsSearchOperator
    {
        /// <summary>All comments (any status).</summary>
        All,
        /// <summary>Unresolved comments.</summary>
        Unresolved,
        /// <summary>Resolved comments.</summary>
        Resolved,
        /// <summary>Comments by a specific author name.</summary>
        AuthoredBy,
        /// <summary>Comment text contains a specified string.</summary>
        TextContains,
        /// <summary>Comments with zero replies.</summary>
        ZeroReplies,
        /// <summary>Comments with one or more replies.</summary>
        OnePlusReplies,
        /// <summary>Comments with five or more replies.</summary>
        FivePlusReplies,
        /// <summary>Comment thread has activity in the last N days.</summary>
        ActivityInLastDays,
        /// <summary>Comments on empty cells.</summary>
        CommentOnEmptyCell
    }
}
