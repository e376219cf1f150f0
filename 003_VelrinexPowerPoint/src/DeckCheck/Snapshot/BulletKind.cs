namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Bullet character kind, mirroring MsoBulletType.
    /// </summary>
    public enum BulletKind
    {
        /// <summary>
        /// Mixed is reported when paragraphs in one frame differ.
        /// </summary>
        None,
        Character,
        Numbered,
        Picture,
        Mixed
    }
}
