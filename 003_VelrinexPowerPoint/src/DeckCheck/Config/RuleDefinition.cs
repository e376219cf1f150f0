using System.Collections.Generic;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// Describes a single check rule for the Deck Check configuration UI.
    /// Each RuleDefinition ties a stable rule ID to display metadata and configurable parameters.
    /// </summary>
    public sealed class RuleDefinition
    {
        /// <summary>Stable rule identifier, e.g. "dummy_text".</summary>
        public string RuleId { get; }

        /// <summary>Human-readable name shown in the UI, e.g. "Dummy Text".</summary>
        public string DisplayName { get; }

        /// <summary>Category the rule belongs to, e.g. "Formatting".</summary>
        public DeckCheckCategory Category { get; }

        /// <summary>Default severity for issues produced by this rule.</summary>
        public CheckSeverity DefaultSeverity { get; }

        /// <summary>One-line description of the rule.</summary>
        public string Description { get; }

        /// <summary>Whether this rule supports auto-fix.</summary>
        public bool SupportsAutoFix { get; }

        /// <summary>Ordered list of configurable parameters for this rule.</summary>
        public List<RuleParameter> Parameters { get; }

        /// <summary>
        /// Only the parameter list is normalised; the other values are stored exactly as passed,
        /// including null strings.
        /// </summary>
        public RuleDefinition(
            string ruleId,
            string displayName,
            DeckCheckCategory category,
            CheckSeverity defaultSeverity,
            string description,
            bool supportsAutoFix = false,
            List<RuleParameter> parameters = null)
        {
            RuleId = ruleId;
            DisplayName = displayName;
            Category = category;
            DefaultSeverity = defaultSeverity;
            Description = description;
            SupportsAutoFix = supportsAutoFix;
            // A missing parameter list becomes an empty list, so the UI can enumerate Parameters
            // without a null check; a passed list is kept by reference, not copied.
            Parameters = parameters ?? new List<RuleParameter>();
        }
    }
}
