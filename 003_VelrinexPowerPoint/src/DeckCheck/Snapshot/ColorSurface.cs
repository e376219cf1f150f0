namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Which COM surface a SnapshotColor intern entry was interned from.
    /// </summary>
    public enum ColorSurface
    {
        /// <summary>
        /// Records the source surface so findings can say where a colour appeared.
        /// </summary>
        Font,
        Fill,
        Line,
        BulletFont,
        TableFill,
        TableBorder,
        ChartSeries,
        Other
    }
}
