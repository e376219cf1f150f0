namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Text orientation, mirroring MsoTextOrientation.
    /// </summary>
    public enum TextOrientation
    {
        /// <summary>
        /// Mixed marks frames whose runs disagree on orientation.
        /// </summary>
        Horizontal,
        Vertical,
        VerticalFarEast,
        Rotated90,
        Rotated270,
        Mixed
    }
}
