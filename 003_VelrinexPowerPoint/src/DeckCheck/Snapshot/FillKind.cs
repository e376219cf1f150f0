namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Fill pattern kind, mirroring MsoFillType.
    /// </summary>
    public enum FillKind
    {
        /// <summary>
        /// Mixed stands for a tri-state mixed fill across several shapes.
        /// </summary>
        Solid,
        Gradient,
        Pattern,
        Picture,
        Texture,
        Background,
        None,
        Mixed
    }
}
