using System.Collections.Generic;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// Describes a single configurable parameter for a rule.
    /// </summary>
    public sealed class RuleParameter
    {
        /// <summary>Key of the parameter, e.g. "min_size".</summary>
        public string Key { get; }

        /// <summary>Human-readable label shown in the param editor, e.g. "Min font size (pt)".</summary>
        public string DisplayName { get; }

        /// <summary>Kind of value this parameter holds.</summary>
        public RuleParameterKind Kind { get; }

        /// <summary>Default value shown when no saved config exists for this parameter.</summary>
        public object DefaultValue { get; }

        /// <summary>
        /// Available options for choice parameters, as (Value, DisplayName) pairs.
        /// </summary>
        public List<ParameterOption> Options { get; }

        /// <summary>Minimum value for numeric parameters.</summary>
        public int? Min { get; }

        /// <summary>Maximum value for numeric parameters.</summary>
        public int? Max { get; }

        /// <summary>
        /// Values are stored without validation: nothing here checks that Min is at most Max, that
        /// the default lies in range, or that Options is given for choice kinds.
        /// </summary>
        public RuleParameter(
            string key,
            string displayName,
            RuleParameterKind kind,
            object defaultValue,
            List<ParameterOption> options = null,
            int? min = null,
            int? max = null)
        {
            Key = key;
            DisplayName = displayName;
            Kind = kind;
            DefaultValue = defaultValue;
            // Unlike RuleDefinition.Parameters, Options stays null when omitted, so code reading
            // it must handle null for non-choice parameters.
            Options = options;
            // Min and Max are nullable so a numeric parameter can leave either bound open; null
            // means no limit on that side.
            Min = min;
            Max = max;
        }
    }

    /// <summary>A single (value, display name) pair for an enum parameter.</summary>
    public sealed class ParameterOption
    {
        /// <summary>The string value saved to config, e.g. "two".</summary>
        public string Value { get; }

        /// <summary>The label shown in the combo box, e.g. "Two spaces".</summary>
        public string DisplayName { get; }

        /// <summary>
        /// Value is what gets saved to config and DisplayName is only shown, so changing a Value
        /// breaks matching against previously saved settings.
        /// </summary>
        public ParameterOption(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }
    }
}
