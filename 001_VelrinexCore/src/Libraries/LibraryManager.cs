using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Velrinex.Core.Libraries
{
    /// <summary>
    /// Manages library items across Personal, Shared, and Company libraries.
    /// Provides search, add, remove, and update operations with automatic persistence.
    /// </summary>
    public class LibraryManager
    {
        private const string LibraryManifestFileName = "manifest.json";
        /// <summary>
        /// Keys are exactly "Personal", "Shared" and "Company". Lookups are case-sensitive and must
        /// match IsValidLibraryName and GetLibraryPath.
        /// </summary>
        private readonly Dictionary<string, List<LibraryItem>> _libraries;
        private readonly string _personalLibraryPath;
        private readonly string _sharedLibraryPath;
        private readonly string _companyLibraryPath;

        /// <summary>
        /// Creates a new LibraryManager instance and loads all libraries.
        /// </summary>
        /// <param name="personalPath">Path to personal library folder.</param>
        /// <param name="sharedPath">Path to shared library folder.</param>
        /// <param name="companyPath">Path to company library folder.</param>
        public LibraryManager(string personalPath, string sharedPath, string companyPath)
        {
            // Null paths become "", which both LoadLibrary and SaveLibrary treat as no folder, so
            // that library lives only in memory.
            _personalLibraryPath = personalPath ?? "";
            _sharedLibraryPath = sharedPath ?? "";
            _companyLibraryPath = companyPath ?? "";

            _libraries = new Dictionary<string, List<LibraryItem>>
            {
                { "Personal", new List<LibraryItem>() },
                { "Shared", new List<LibraryItem>() },
                { "Company", new List<LibraryItem>() }
            };

            // Loading happens in the constructor, so a missing or unreadable manifest gives an
            // empty library instead of an exception.
            LoadAllLibraries();
        }

        /// <summary>
        /// Search for library items by query and optional filters.
        /// </summary>
        /// <param name="query">Search text to match against name and category.</param>
        /// <param name="itemType">Optional filter by item type.</param>
        /// <param name="tags">Optional list of tags to filter by (AND logic).</param>
        /// <returns>List of matching library items.</returns>
        public List<LibraryItem> Search(string query, LibraryItemType? itemType = null, List<string> tags = null)
        {
            var results = new List<LibraryItem>();

            foreach (var library in _libraries.Values)
            {
                results.AddRange(library.Where(item =>
                {
                    // Name is read without a null check, so an item with a null Name from a
                    // manifest would throw here; Category is guarded.
                    bool matchesQuery = string.IsNullOrEmpty(query) ||
                                       item.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       (item.Category != null && item.Category.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

                    bool matchesType = !itemType.HasValue || item.Type == itemType.Value;

                    // Every requested tag must be present (AND). Matching ignores case through
                    // HasTag.
                    bool matchesTags = tags == null || tags.Count == 0 ||
                                      tags.All(tag => item.HasTag(tag));

                    return matchesQuery && matchesType && matchesTags;
                }));
            }

            // Results from all three libraries are merged and sorted by Name. An item present in
            // both Personal and Shared, for example after SyncFromShared, appears twice.
            return results.OrderBy(i => i.Name).ToList();
        }

        /// <summary>
        /// Add an item to a library.
        /// </summary>
        /// <param name="libraryName">Name of library (Personal, Shared, or Company).</param>
        /// <param name="item">LibraryItem to add.</param>
        /// <exception cref="ArgumentException">Thrown if library name is invalid.</exception>
        /// <exception cref="InvalidOperationException">Thrown if item is invalid.</exception>
        public void Add(string libraryName, LibraryItem item)
        {
            if (!IsValidLibraryName(libraryName))
                throw new ArgumentException($"Invalid library name: {libraryName}");

            if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (!item.Validate())
                throw new InvalidOperationException("Library item is invalid");

            // No duplicate-Id check: adding the same item twice stores two entries, and Remove or
            // Update then act on the first only.
            _libraries[libraryName].Add(item);
            // Each change writes the whole library manifest at once. A save failure is thrown as
            // InvalidOperationException after the in-memory list has already changed.
            SaveLibrary(libraryName);
        }

        /// <summary>
        /// Remove an item from a library by ID.
        /// </summary>
        /// <param name="libraryName">Name of library.</param>
        /// <param name="itemId">ID of item to remove.</param>
        /// <returns>True if removed, false if not found.</returns>
        /// <exception cref="ArgumentException">Thrown if library name is invalid.</exception>
        public bool Remove(string libraryName, Guid itemId)
        {
            if (!IsValidLibraryName(libraryName))
                throw new ArgumentException($"Invalid library name: {libraryName}");

            var item = _libraries[libraryName].FirstOrDefault(i => i.Id == itemId);
            if (item == null)
                return false;

            _libraries[libraryName].Remove(item);
            SaveLibrary(libraryName);

            return true;
        }

        /// <summary>
        /// Update an existing library item.
        /// </summary>
        /// <param name="libraryName">Name of library.</param>
        /// <param name="item">Updated LibraryItem.</param>
        /// <exception cref="ArgumentException">Thrown if library name is invalid.</exception>
        /// <exception cref="KeyNotFoundException">Thrown if item not found.</exception>
        public void Update(string libraryName, LibraryItem item)
        {
            if (!IsValidLibraryName(libraryName))
                throw new ArgumentException($"Invalid library name: {libraryName}");

            if (item == null)
                throw new ArgumentNullException(nameof(item));

            var existingItem = _libraries[libraryName].FirstOrDefault(i => i.Id == item.Id);
            if (existingItem == null)
                throw new KeyNotFoundException($"Library item with ID {item.Id} not found");

            // This stamps the caller's object, which then replaces the stored entry by reference
            // instead of being copied.
            item.ModifiedDate = DateTime.UtcNow;

            int index = _libraries[libraryName].IndexOf(existingItem);
            _libraries[libraryName][index] = item;
            SaveLibrary(libraryName);
        }

        /// <summary>
        /// Get all unique categories across all libraries.
        /// </summary>
        /// <returns>Sorted list of unique category names.</returns>
        public List<string> GetCategories()
        {
            var categories = new HashSet<string>();

            foreach (var library in _libraries.Values)
            {
                foreach (var item in library)
                {
                    if (!string.IsNullOrEmpty(item.Category))
                        categories.Add(item.Category);
                }
            }

            // Categories are de-duplicated case-sensitively, so "Finance" and "finance" are both
            // listed.
            return categories.OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Get all unique tags across all libraries.
        /// </summary>
        /// <returns>Sorted list of unique tags.</returns>
        public List<string> GetTags()
        {
            var tags = new HashSet<string>();

            foreach (var library in _libraries.Values)
            {
                foreach (var item in library)
                {
                    // Tags are de-duplicated case-sensitively here, even though HasTag and AddTag
                    // ignore case.
                    foreach (var tag in item.Tags)
                        tags.Add(tag);
                }
            }

            return tags.OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Get all items in a specific library.
        /// </summary>
        /// <param name="libraryName">Name of library.</param>
        /// <returns>List of items in the library.</returns>
        /// <exception cref="ArgumentException">Thrown if library name is invalid.</exception>
        public List<LibraryItem> GetLibraryItems(string libraryName)
        {
            if (!IsValidLibraryName(libraryName))
                throw new ArgumentException($"Invalid library name: {libraryName}");

            // Returns a copy of the list so callers cannot add or remove entries directly. The
            // items themselves are shared, not copied.
            return new List<LibraryItem>(_libraries[libraryName]);
        }

        /// <summary>
        /// Get a specific item by ID from any library.
        /// </summary>
        /// <param name="itemId">ID of item to retrieve.</param>
        /// <returns>LibraryItem or null if not found.</returns>
        public LibraryItem GetItem(Guid itemId)
        {
            // Searched in dictionary order; when the same Id exists in more than one library, the
            // first match is returned.
            foreach (var library in _libraries.Values)
            {
                var item = library.FirstOrDefault(i => i.Id == itemId);
                if (item != null)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Sync items from Shared library to Personal library.
        /// </summary>
        public void SyncFromShared()
        {
            if (string.IsNullOrEmpty(_sharedLibraryPath))
                return;

            try
            {
                // Reloads Shared from disk first, which discards any unsaved in-memory Shared
                // state.
                LoadLibrary("Shared", _sharedLibraryPath);

                var sharedItems = _libraries["Shared"];
                var personalItems = _libraries["Personal"];

                foreach (var sharedItem in sharedItems)
                {
                    var existing = personalItems.FirstOrDefault(i => i.Id == sharedItem.Id);
                    if (existing == null)
                    {
                        // Clones are stored so later edits to the Personal copy don't change the
                        // Shared item, and the reverse.
                        personalItems.Add(sharedItem.Clone());
                    }
                    else if (sharedItem.ModifiedDate > existing.ModifiedDate)
                    {
                        // A newer Shared copy replaces the Personal one outright, including any
                        // older local changes. When dates are equal, the Personal copy is kept.
                        int index = personalItems.IndexOf(existing);
                        personalItems[index] = sharedItem.Clone();
                    }
                }

                // Personal is saved even if nothing changed. Items only in Personal are never
                // removed by a sync.
                SaveLibrary("Personal");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to synchronize with shared library", ex);
            }
        }

        private void LoadAllLibraries()
        {
            LoadLibrary("Personal", _personalLibraryPath);
            LoadLibrary("Shared", _sharedLibraryPath);
            LoadLibrary("Company", _companyLibraryPath);
        }

        private void LoadLibrary(string libraryName, string libraryPath)
        {
            if (string.IsNullOrEmpty(libraryPath) || !Directory.Exists(libraryPath))
            {
                // A missing folder yields an empty library rather than an error.
                _libraries[libraryName] = new List<LibraryItem>();
                return;
            }

            try
            {
                var manifestPath = Path.Combine(libraryPath, LibraryManifestFileName);

                if (File.Exists(manifestPath))
                {
                    string json = File.ReadAllText(manifestPath);
                    var items = JsonConvert.DeserializeObject<List<LibraryItem>>(json);
                    _libraries[libraryName] = items ?? new List<LibraryItem>();
                }
                else
                {
                    _libraries[libraryName] = new List<LibraryItem>();
                }
            }
            catch (Exception)
            {
                // Any read or parse failure is swallowed, leaving the library empty. A later save
                // then overwrites the unreadable manifest with that empty list.
                _libraries[libraryName] = new List<LibraryItem>();
            }
        }

        private void SaveLibrary(string libraryName)
        {
            string libraryPath = GetLibraryPath(libraryName);
            // With no path configured the change stays in memory only and is lost when the manager
            // is discarded.
            if (string.IsNullOrEmpty(libraryPath))
                return;

            try
            {
                if (!Directory.Exists(libraryPath))
                    Directory.CreateDirectory(libraryPath);

                var manifestPath = Path.Combine(libraryPath, LibraryManifestFileName);
                string json = JsonConvert.SerializeObject(_libraries[libraryName], Formatting.Indented);
                // WriteAllText replaces the file in place, so a failure partway through can leave
                // a truncated manifest.
                File.WriteAllText(manifestPath, json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save {libraryName} library", ex);
            }
        }

        private string GetLibraryPath(string libraryName)
        {
            switch (libraryName)
            {
                case "Personal":
                    return _personalLibraryPath;
                case "Shared":
                    return _sharedLibraryPath;
                case "Company":
                    return _companyLibraryPath;
                default:
                    // Only reached for names outside the three keys; callers check the name first.
                    return null;
            }
        }

        private bool IsValidLibraryName(string libraryName)
        {
            return !string.IsNullOrEmpty(libraryName) &&
                   (libraryName == "Personal" || libraryName == "Shared" || libraryName == "Company");
        }
    }
}
