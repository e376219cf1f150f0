using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// List prices of the cloud models Velrinex offers, in USD per million tokens. The price is
    /// the list (standard-tier) price for every processing mode: callers label the batch/flex
    /// discount or the fast-tier premium themselves.
    /// </summary>
    public static class AiCostEstimator
    {
        /// <summary>
        /// Input and output list price per million tokens by model ID. Models whose list price is
        /// not known here (for example a newly released ID) are left out, so callers show
        /// "pricing unknown" rather than a guess. The Claude Opus and Sonnet entries carry their
        /// family's list price ($5/$25 and $3/$15).
        /// </summary>
        private static readonly Dictionary<string, double[]> Prices = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "claude-opus-5", new[] { 5.0, 25.0 } },
            { "claude-opus-4-8", new[] { 5.0, 25.0 } },
            { "claude-sonnet-5", new[] { 3.0, 15.0 } },
            { "claude-sonnet-4-6", new[] { 3.0, 15.0 } },
            { "claude-haiku-4-5", new[] { 1.0, 5.0 } },
            { "gpt-5", new[] { 1.25, 10.0 } },
            { "gpt-5-mini", new[] { 0.25, 2.0 } },
            { "gpt-4.1", new[] { 2.0, 8.0 } },
            { "gpt-4.1-mini", new[] { 0.4, 1.6 } },
            { "gpt-4o", new[] { 2.5, 10.0 } },
            { "gpt-4o-mini", new[] { 0.15, 0.6 } },
        };

        /// <summary>A dated snapshot (claude-haiku-4-5-20251001, gpt-4o-2024-08-06) or -latest alias of a listed model.</summary>
        private static readonly Regex SnapshotSuffix = new Regex(@"-(?:\d{8}|\d{4}-\d{2}-\d{2}|latest)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Looks up the list price of a model, ignoring case, surrounding spaces and a dated
        /// snapshot suffix. Returns false, with both prices 0, for an unknown model.
        /// </summary>
        public static bool TryGetPricing(string model, AiProcessingMode mode, out double inputPerMillion, out double outputPerMillion)
        {
            inputPerMillion = 0;
            outputPerMillion = 0;
            string id = (model ?? "").Trim();
            if (id.Length == 0) return false;
            if (!Prices.TryGetValue(id, out double[] price) && !Prices.TryGetValue(SnapshotSuffix.Replace(id, ""), out price))
                return false;
            inputPerMillion = price[0];
            outputPerMillion = price[1];
            return true;
        }
    }
}
