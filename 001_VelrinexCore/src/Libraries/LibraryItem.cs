using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrinex.Core.Libraries
{
    /// <summary>
    /// Represents a reusable library item (formula, format, chart template, etc.)
    /// </summary>
    public class LibraryItem
    {
        /// <summary>
        /// Unique identifier for this library item.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Name of the library item.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of library item.
        /// </summary>
        public LibraryItemType Type { get; set; }

        /// <summary>
        /// Category for organizing library items (e.g., "Finance", "Analytics").
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Tags for searchability. Multiple items can have the same tag.
        /// </summary>
        public List<string> Tags { get; set; }

        /// <summary>
        /// Metadata dictionary for storing type-specific properties.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// Path to the stored file.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Path to thumbnail image for visualization.
        /// </summary>
        public string ThumbnailPath { get; set; }

        /// <summary>
        /// Username of the item creator.
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Timestamp when the item was created.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Timestamp when the item was last modified.
        /// </summary>
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Creates a new LibraryItem instance with default values.
        /// </summary>
        public LibraryItem()
        {
            // Each new item gets its own Id, so Clone must copy the source Id explicitly to keep
            // identity.
            Id = Guid.NewGuid();
            // Tags and Metadata are never null from the constructor, and Clone relies on this to
            // add into them.
            Tags = new List<string>();
            Metadata = new Dictionary<string, object>();
            CreatedDate = DateTime.UtcNow;
            ModifiedDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Creates a new LibraryItem with specified name, type, and category.
        /// </summary>
        /// <param name="name">Name of the library item.</param>
        /// <param name="type">Type of library item.</param>
        /// <param name="category">Category for organization.</param>
        /// <param name="filePath">Path to the item file.</param>
        public LibraryItem(string name, LibraryItemType type, string category, string filePath)
            : this()
        {
            Name = name;
            Type = type;
            Category = category;
            FilePath = filePath;
        }

        /// <summary>
        /// Validates that required fields are populated.
        /// </summary>
        /// <returns>True if the item is valid, false otherwise.</returns>
        public bool Validate()
        {
            if (Id == Guid.Empty)
                return false;
            if (string.IsNullOrWhiteSpace(Name))
                return false;
            if (string.IsNullOrWhiteSpace(FilePath))
                return false;
            // CreatedBy is required, so an item without a creator cannot be added through
            // LibraryManager.Add.
            if (string.IsNullOrWhiteSpace(CreatedBy))
                return false;

            return true;
        }

        /// <summary>
        /// Creates a copy of this LibraryItem with its own tag list and metadata dictionary.
        /// </summary>
        /// <returns>A new LibraryItem instance with copied values.</returns>
        public LibraryItem Clone()
        {
            var clone = new LibraryItem
            {
                Id = this.Id,
                Name = this.Name,
                Type = this.Type,
                Category = this.Category,
                FilePath = this.FilePath,
                ThumbnailPath = this.ThumbnailPath,
                CreatedBy = this.CreatedBy,
                CreatedDate = this.CreatedDate,
                ModifiedDate = this.ModifiedDate
            };

            // The clone gets its own tag list. Metadata values are copied by reference, so mutable
            // values are still shared.
            clone.Tags.AddRange(this.Tags);

            foreach (var kvp in this.Metadata)
            {
                clone.Metadata[kvp.Key] = kvp.Value;
            }

            return clone;
        }

        /// <summary>
        /// Gets a metadata value by key.
        /// </summary>
        /// <param name="key">Metadata key.</param>
        /// <param name="defaultValue">Default value if key not found.</param>
        /// <returns>The metadata value or the default value.</returns>
        public object GetMetadata(string key, object defaultValue = null)
        {
            // A key that is present but holds null returns null, not defaultValue.
            if (!Metadata.ContainsKey(key))
                return defaultValue;

            return Metadata[key];
        }

        /// <summary>
        /// Sets a metadata value.
        /// </summary>
        /// <param name="key">Metadata key.</param>
        /// <param name="value">Value to set.</param>
        public void SetMetadata(string key, object value)
        {
            Metadata[key] = value;
            // Any metadata change moves ModifiedDate, which decides which copy wins in
            // SyncFromShared.
            ModifiedDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if an item has a specific tag.
        /// </summary>
        /// <param name="tag">Tag to check for.</param>
        /// <returns>True if the tag exists, false otherwise.</returns>
        public bool HasTag(string tag)
        {
            // Case-insensitive, so "Finance" matches "finance".
            return Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a tag if it doesn't already exist.
        /// </summary>
        /// <param name="tag">Tag to add.</param>
        public void AddTag(string tag)
        {
            // Blank tags and case-insensitive duplicates are ignored and leave ModifiedDate
            // unchanged.
            if (!string.IsNullOrWhiteSpace(tag) && !HasTag(tag))
            {
                Tags.Add(tag);
                ModifiedDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Removes a tag if it exists.
        /// </summary>
        /// <param name="tag">Tag to remove.</param>
        public void RemoveTag(string tag)
        {
            // Finds the tag ignoring case and removes only the first match.
            var toRemove = Tags.Find(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            if (toRemove != null)
            {
                Tags.Remove(toRemove);
                ModifiedDate = DateTime.UtcNow;
            }
        }
    }
}
