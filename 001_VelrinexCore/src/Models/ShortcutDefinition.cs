using System;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Represents a keyboard shortcut binding with validation
    /// </summary>
    public class ShortcutDefinition
    {
        /// <summary>
        /// Unique identifier for this shortcut (e.g., "DecIncrease", "CurrNext")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Human-readable description (e.g., "Increase Decimals")
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Key combination string format: "Ctrl+Shift+Up", "Alt+Left", "Ctrl+Plus", etc.
        /// </summary>
        public string KeyCombination { get; set; }

        /// <summary>
        /// Action identifier to trigger (e.g., "decimal.increase", "currency.next")
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Whether this shortcut is currently enabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Utility level (1 to 5); defaults to 3
        /// </summary>
        public int Utility { get; set; }

        /// <summary>
        /// Category for UI grouping (e.g., "Formatting", "Decimal", "Currency", "Validation")
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Create a new shortcut with defaults
        /// </summary>
        public ShortcutDefinition()
        {
            // Defaults set here are kept by Clone's object initializer, which overwrites every
            // property after this constructor runs.
            IsEnabled = true;
            Utility = 3;
        }

        /// <summary>
        /// Create a new shortcut with specified values
        /// </summary>
        public ShortcutDefinition(string name, string displayName, string keyCombination, string action, string category = "")
            : this()
        {
            Name = name;
            DisplayName = displayName;
            KeyCombination = keyCombination;
            Action = action;
            Category = category;
        }

        /// <summary>
        /// Validate this shortcut definition
        /// </summary>
        /// <returns>True if valid, false otherwise</returns>
        public bool Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return false;
            if (string.IsNullOrWhiteSpace(DisplayName))
                return false;
            // The key combination is only checked for non-blank text. Its format is not parsed
            // here.
            if (string.IsNullOrWhiteSpace(KeyCombination))
                return false;
            if (string.IsNullOrWhiteSpace(Action))
                return false;
            // Utility must lie in 1..5; the default of 3 passes, and 0 or 6 fail validation.
            if (Utility < 1 || Utility > 5)
                return false;

            return true;
        }

        /// <summary>
        /// Clone this shortcut definition
        /// </summary>
        public ShortcutDefinition Clone()
        {
            return new ShortcutDefinition
            {
                Name = Name,
                DisplayName = DisplayName,
                KeyCombination = KeyCombination,
                Action = Action,
                IsEnabled = IsEnabled,
                Utility = Utility,
                Category = Category
            };
        }

        /// <summary>
        /// Get formatted string representation
        /// </summary>
        public override string ToString()
        {
            // With a null DisplayName or KeyCombination, interpolation yields empty text, e.g. "
            // ()".
            return $"{DisplayName} ({KeyCombination})";
        }
    }
}
