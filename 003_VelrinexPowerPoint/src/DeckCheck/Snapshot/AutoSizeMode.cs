namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// MSO auto-size mode for a text frame, mirroring MsoAutoSize.
    /// </summary>
    public enum AutoSizeMode
    {
        /// <summary>
        /// Mixed covers selections whose text frames disagree.
        /// </summary>
        None,
        ShrinkOnOverflow,
        ResizeShapeToFitText,
        Mixed
    }
}
