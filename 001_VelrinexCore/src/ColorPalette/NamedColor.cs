namespace Velrinex.Core.ColorPalette
{
    /// <summary>
    /// One palette entry: a name and a colour as "#RRGGBB", or the "NOFILL" marker.
    /// </summary>
    public class NamedColor
    {
        /// <summary>
        /// The name shown for the colour.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The colour as "#RRGGBB", or "NOFILL" for no fill.
        /// </summary>
        public string Color { get; set; }
    }
}
