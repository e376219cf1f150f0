using System;
using System.Collections.Generic;

namespace Velrinex.PowerPoint.DeckCheck.Fixes
{
    /// <summary>
    /// Process-wide map of ruleId -> IFixProvider. Providers are registered
    /// by category-owned registration classes (TextFixRegistrations,
    /// Phase3FixRegistrations, etc.) so rule classes stay free of UI concerns.
    /// </summary>
    public static class FixProviderRegistry
    {
        /// <summary>
        /// Ordinal keys make rule ids case-sensitive, so "Punctuation.X" and "punctuation.x" are
        /// different rules.
        /// </summary>
        private static readonly Dictionary<string, IFixProvider> _providers =
            new Dictionary<string, IFixProvider>(StringComparer.Ordinal);

        public static void Register(IFixProvider provider)
        {
            if (provider == null || string.IsNullOrEmpty(provider.RuleId)) return;
            // Last registration wins for a rule id; providers with a null or empty RuleId are
            // silently ignored.
            _providers[provider.RuleId] = provider;
        }

        public static IFixProvider Get(string ruleId)
        {
            // Returns null both for a null or empty id and for an unregistered one; callers treat
            // these alike.
            if (string.IsNullOrEmpty(ruleId)) return null;
            IFixProvider p;
            _providers.TryGetValue(ruleId, out p);
            return p;
        }

        public static bool Has(string ruleId)
        {
            return !string.IsNullOrEmpty(ruleId) && _providers.ContainsKey(ruleId);
        }
    }
}
