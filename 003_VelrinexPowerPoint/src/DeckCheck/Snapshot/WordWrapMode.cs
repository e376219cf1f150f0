namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Three-state word-wrap mode mirroring msoFalse(0) / msoTrue(-1) / msoTriStateMixed(-2).
    /// </summary>
    public enum WordWrapMode
    {
        /// <summary>
        /// Member order differs from the MSO numeric values, so convert explicitly.
        /// </summary>
        Off,
        On,
        Mixed
    }
}
