namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Compound line style, mirroring MsoLineStyle (MSO_LINE_STYLE enum order).
    /// </summary>
    public enum LineKind
    {
        /// <summary>
        /// Ordered as in MsoLineStyle; Mixed is appended after the real styles.
        /// </summary>
        Single,
        ThinThin,
        ThinThick,
        ThickThin,
        ThickBetweenThin,
        Mixed
    }
}
