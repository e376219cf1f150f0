namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Paragraph horizontal alignment, mirroring MsoParagraphAlignment.
    /// </summary>
    public enum ParagraphAlignment
    {
        /// <summary>
        /// Mixed is used when paragraphs in the range carry different alignments.
        /// </summary>
        Left,
        Center,
        Right,
        Justify,
        Distribute,
        JustifyLow,
        ThaiDistribute,
        Mixed
    }
}
