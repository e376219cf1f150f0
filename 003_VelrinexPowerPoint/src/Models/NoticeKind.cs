namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Visual theme of a notice shape.
    /// </summary>
    public enum NoticeKind
    {
        /// <summary>
        /// Explicit values keep saved notice themes stable across reordering.
        /// </summary>
        Info = 0,
        Warning = 1,
        Error = 2,
        Success = 3,
        Question = 4
    }
}
