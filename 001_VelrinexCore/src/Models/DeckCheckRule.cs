using System;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Represents a validation rule for pre-save deck checking.
    /// Rules detect and optionally auto-fix issues in PowerPoint presentations.
    /// </summary>
    public class DeckCheckRule
    {
        /// <summary>
        /// Unique identifier for this rule.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Human-readable name of the validation rule.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Category this rule belongs to.
        /// </summary>
        public DeckCheckCategory Category { get; set; }

        /// <summary>
        /// Severity level of issues detected by this rule.
        /// </summary>
        public DeckCheckSeverity Severity { get; set; }

        /// <summary>
        /// Whether this rule is currently enabled and will be checked during validation.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Detailed description of what this rule checks and why it matters.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Whether this rule supports automatic fixing of detected issues.
        /// </summary>
        public bool AutoFixAvailable { get; set; }

        /// <summary>
        /// Creates a new instance of DeckCheckRule with default values.
        /// </summary>
        public DeckCheckRule()
        {
            // Every new rule gets a fresh Id, including clones before the initializer copies the
            // source Id over it.
            Id = Guid.NewGuid();
            IsEnabled = true;
            // Major is the default severity, so a rule built without one is not silently treated
            // as Minor.
            Severity = DeckCheckSeverity.Major;
            AutoFixAvailable = false;
        }

        /// <summary>
        /// Creates a new instance of DeckCheckRule with specified values.
        /// </summary>
        /// <param name="name">Name of the validation rule.</param>
        /// <param name="category">Category for the validation rule.</param>
        /// <param name="severity">Severity level of detected issues.</param>
        /// <param name="description">Detailed description of the rule.</param>
        public DeckCheckRule(string name, DeckCheckCategory category, DeckCheckSeverity severity, string description)
            : this()
        {
            Name = name;
            Category = category;
            Severity = severity;
            Description = description;
        }

        /// <summary>
        /// Validates that required fields are populated with valid data.
        /// </summary>
        /// <returns>True if the rule is valid, false otherwise.</returns>
        public bool Validate()
        {
            // A rule whose Id was set to Guid.Empty, for example by deserializing data with no Id,
            // fails validation.
            if (Id == Guid.Empty)
                return false;
            if (string.IsNullOrWhiteSpace(Name))
                return false;
            if (string.IsNullOrWhiteSpace(Description))
                return false;

            return true;
        }

        /// <summary>
        /// Creates a copy of this rule.
        /// </summary>
        /// <returns>A new DeckCheckRule instance with copied values.</returns>
        public DeckCheckRule Clone()
        {
            // The clone keeps the same Id, so the copy and the original are still identified as
            // the same rule.
            return new DeckCheckRule
            {
                Id = this.Id,
                Name = this.Name,
                Category = this.Category,
                Severity = this.Severity,
                IsEnabled = this.IsEnabled,
                Description = this.Description,
                AutoFixAvailable = this.AutoFixAvailable
            };
        }

        /// <summary>
        /// Gets a display string for the severity level.
        /// </summary>
        /// <returns>String representation of severity.</returns>
        public string GetSeverityString()
        {
            switch (Severity)
            {
                case DeckCheckSeverity.Critical:
                    return "Critical";
                case DeckCheckSeverity.Major:
                    return "Major";
                case DeckCheckSeverity.Minor:
                    return "Minor";
                // Any enum value outside the three named ones, such as an undefined cast int,
                // shows as "Unknown" instead of throwing.
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Returns a string representation of this rule.
        /// </summary>
        /// <returns>Formatted string with rule name and severity.</returns>
        public override string ToString()
        {
            return $"{Name} ({GetSeverityString()})";
        }
    }
}
