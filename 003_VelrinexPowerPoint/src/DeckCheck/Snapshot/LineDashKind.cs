namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Line dash pattern, mirroring MsoLineDashStyle.
    /// </summary>
    public enum LineDashKind
    {
        /// <summary>
        /// Names follow the dash style, not its numeric MSO value, so mapping is explicit.
        /// </summary>
        Solid,
        Dash,
        Dot,
        DashDot,
        LongDash,
        LongDashDot,
        RoundDot,
        SquareDot,
        Mixed
    }
}
