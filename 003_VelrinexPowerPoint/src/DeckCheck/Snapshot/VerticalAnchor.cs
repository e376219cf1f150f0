namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Text anchor inside a shape, mirroring MsoTextFrame2.VerticalAnchor
    /// (msoAnchorTop through msoAnchorMixed).
    /// </summary>
    public enum VerticalAnchor
    {
        /// <summary>
        /// Mixed is reported when a selection spans shapes with different anchors.
        /// </summary>
        Top,
        Middle,
        Bottom,
        TopCentered,
        MiddleCentered,
        BottomCentered,
        Mixed
    }
}
