namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Direction an arrowhead points along its long axis.
    /// </summary>
    public enum ArrowDirection
    {
        /// <summary>
        /// Explicit values keep stored settings stable if members are reordered.
        /// </summary>
        Right = 0,
        Left = 1,
        Up = 2,
        Down = 3,
        UpRight = 4,
        DownRight = 5
    }
}
