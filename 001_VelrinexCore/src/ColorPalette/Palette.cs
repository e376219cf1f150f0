using System.Collections.Generic;

namespace Velrinex.Core.ColorPalette
{
    /// <summary>
    /// A named, ordered list of colours.
    /// </summary>
    public class Palette
    {
        /// <summary>
        /// The palette's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The colours in their order.
        /// </summary>
        public List<NamedColor> Colors { get; set; } = new List<NamedColor>();
    }
}
