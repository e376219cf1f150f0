namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Logical state of a checkbox shape.
    /// </summary>
    public enum CheckboxState
    {
        /// <summary>
        /// Explicit values keep persisted checkbox states stable.
        /// </summary>
        Unchecked = 0,
        Checked = 1,
        Cross = 2
    }
}
