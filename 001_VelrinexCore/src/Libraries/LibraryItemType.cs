using Velrinex.Core;
using System.Security.Cryptography;
using Velrinex.Core.Models;

namespace Velrinex.Core.Libraries
{
    // Library item types
    public enum LibraryItemType
    {
        ModelTemplate,
        ChartTemplate,
        SlideTemplate,
        ShapeTemplate,
        ImageAsset,
        TextSnippet,
        /// <summary>
        /// Tombstone marks an entry rather than a usable template, so code listing usable items
        /// must skip it.
        /// </summary>
        Tombstone,
        /// <summary>
        /// An entry of the shape library, kept as a slide of the personal library deck.
        /// </summary>
        Library
    }
}
