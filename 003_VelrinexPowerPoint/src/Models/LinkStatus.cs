namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Resolution state of a single link against its source file.
    /// </summary>
    public enum LinkStatus
    {
        /// <summary>
        /// Cloud is separate from Broken for sources that live in online storage.
        /// </summary>
        Valid,
        Broken,
        Modified,
        Cloud
    }
}
