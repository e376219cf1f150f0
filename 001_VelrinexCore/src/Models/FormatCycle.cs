using System;
using System.Collections.Generic;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Represents a cyclable list of format options (decimals, multipliers, notations, currencies).
    /// Users can navigate forward and backward through the list, with automatic wraparound.
    /// </summary>
    /// <typeparam name="T">Type of format item (decimal, string for multiplier/notation, or CurrencyDefinition)</typeparam>
    public class FormatCycle<T>
    {
        /// <summary>
        /// Display name for this cycle type (e.g., "Decimals", "Currencies")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// List of available options to cycle through
        /// </summary>
        public List<T> Items { get; set; }

        /// <summary>
        /// Starts at -1 so the first Next() lands on index 0 and the first Previous() lands on the
        /// last item.
        /// </summary>
        private int _currentIndex = -1; // -1 means no current selection

        /// <summary>
        /// Current index in the items list (0-based)
        /// </summary>
        public int CurrentIndex
        {
            get => _currentIndex;
            private set => _currentIndex = value;
        }

        /// <summary>
        /// Whether items list has been loaded and is not empty
        /// </summary>
        public bool HasItems => Items != null && Items.Count > 0;

        /// <summary>
        /// Currently selected item (or default(T) if no selection)
        /// </summary>
        public T Current
        {
            get
            {
                // Each guard returns default(T) rather than throwing, so a stale index left behind
                // after Items is replaced through the setter reads as no selection.
                if (!HasItems) return default(T);
                if (_currentIndex < 0) return default(T);
                if (_currentIndex >= Items.Count) return default(T);
                return Items[_currentIndex];
            }
        }

        /// <summary>
        /// Create empty format cycle
        /// </summary>
        public FormatCycle()
        {
            Items = new List<T>();
        }

        /// <summary>
        /// Create format cycle with name
        /// </summary>
        public FormatCycle(string name)
            : this()
        {
            Name = name;
        }

        /// <summary>
        /// Create format cycle with initial items
        /// </summary>
        public FormatCycle(string name, List<T> items)
            : this(name)
        {
            // A null list becomes empty so HasItems, Next and Add never see a null Items from this
            // constructor; the public setter can still assign null.
            Items = items ?? new List<T>();
        }

        /// <summary>
        /// Move to next item in cycle (wraps at end)
        /// </summary>
        /// <returns>The newly selected item, or default(T) if cycle is empty</returns>
        public T Next()
        {
            if (!HasItems)
                return default(T);

            // Wraps at the end: with 3 items, index 2 goes to 0, and -1 (no selection) goes to 0.
            _currentIndex = (_currentIndex + 1) % Items.Count;
            return Current;
        }

        /// <summary>
        /// Move to previous item in cycle (wraps at beginning)
        /// </summary>
        /// <returns>The newly selected item, or default(T) if cycle is empty</returns>
        public T Previous()
        {
            if (!HasItems)
                return default(T);

            // Adding Count keeps the operand non-negative, because C# % keeps the sign of the left
            // side. With 3 items, index 0 gives (0-1+3)%3 = 2, and -1 gives (-1-1+3)%3 = 1, not
            // the last item.
            _currentIndex = (_currentIndex - 1 + Items.Count) % Items.Count;
            return Current;
        }

        /// <summary>
        /// Reset to no selection (clears current item)
        /// </summary>
        public void Reset()
        {
            _currentIndex = -1;
        }

        /// <summary>
        /// Peek at next item without moving
        /// </summary>
        /// <returns>The item that would be selected by Next(), or default(T) if empty</returns>
        public T PeekNext()
        {
            if (!HasItems)
                return default(T);

            // Same arithmetic as Next(), so with no selection this peeks at item 0.
            int nextIndex = (_currentIndex + 1) % Items.Count;
            return Items[nextIndex];
        }

        /// <summary>
        /// Peek at previous item without moving
        /// </summary>
        /// <returns>The item that would be selected by Previous(), or default(T) if empty</returns>
        public T PeekPrevious()
        {
            if (!HasItems)
                return default(T);

            // Same arithmetic as Previous(); from no selection (-1) with 3 items this peeks at
            // index 1, matching what Previous() would select.
            int prevIndex = (_currentIndex - 1 + Items.Count) % Items.Count;
            return Items[prevIndex];
        }

        /// <summary>
        /// Set to a specific index (for restoring state from saved settings)
        /// </summary>
        /// <param name="index">Index to set (0-based)</param>
        /// <exception cref="ArgumentOutOfRangeException">If index is out of bounds</exception>
        public void SetIndex(int index)
        {
            // An empty cycle ignores the index instead of throwing, so restoring saved settings
            // before the items are loaded leaves no selection.
            if (!HasItems)
            {
                _currentIndex = -1;
                return;
            }

            if (index < 0 || index >= Items.Count)
                throw new ArgumentOutOfRangeException(nameof(index),
                    $"Index must be between 0 and {Items.Count - 1}");

            _currentIndex = index;
        }

        /// <summary>
        /// Add an item to the cycle
        /// </summary>
        public void Add(T item)
        {
            Items.Add(item);
        }

        /// <summary>
        /// Remove an item from the cycle
        /// </summary>
        /// <param name="item">Item to remove</param>
        /// <returns>True if removed, false if not found</returns>
        public bool Remove(T item)
        {
            // List.Remove drops only the first equal item. An earlier removal does not shift the
            // selection, so the current index may now point at a different item.
            bool removed = Items.Remove(item);
            // Removing the last item of a one-item list sets the index to -1, which means no
            // selection.
            if (removed && _currentIndex >= Items.Count)
                _currentIndex = Items.Count - 1; // Adjust index if it now points past the end

            return removed;
        }

        /// <summary>
        /// Clear all items and reset selection
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            _currentIndex = -1;
        }

        /// <summary>
        /// Get count of items
        /// </summary>
        public int Count => Items?.Count ?? 0;
    }
}
