namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Picture recolour mode, mirroring MsoPictureColorType.
    /// </summary>
    public enum PictureColorType
    {
        /// <summary>
        /// Mixed holds when a selection combines pictures with different recolouring.
        /// </summary>
        Automatic,
        Grayscale,
        BlackAndWhite,
        Washout,
        Mixed
    }
}
