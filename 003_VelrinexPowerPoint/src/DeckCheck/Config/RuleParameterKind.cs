namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// UI editor type for a single rule parameter.
    /// </summary>
    public enum RuleParameterKind
    {
        /// <summary>
        /// Members map one-to-one to parameter editor controls.
        /// </summary>
        IntSpinner,
        Dropdown,
        Bool,
    }
}
