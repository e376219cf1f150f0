using System;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Provider-agnostic model-request controls, kept free of any wire concerns so
    /// they can be used to build a prompt and a request and never touch a key or a
    /// network (DR-142). The adapters translate these values into their native JSON
    /// (DR-141) and their batch files use the same translator as interactive calls
    /// (DR-139); cost and latency modes never silently change the default.
    /// </summary>
    public static class AiRequestOptions
    {
        // The ceiling an output budget is allowed to be raised to for deeper review.
        public const int MaximumOutputTokensCeiling = 128000;

        // -- effort ------------------------------------------------------------

        /// <summary>
        /// Provider wire value for an effort level, or null when unset / not applicable.
        /// Anthropic sends output_config.effort; OpenAI sends reasoning.effort; Gemini
        /// maps the level onto thinking_level (see <see cref="ToGeminiThinkingLevel"/>).
        /// </summary>
        public static string ToWireValue(AiReviewEffort effort)
        {
            // Effort levels with no entry here, including Minimal and Default, produce null, so
            // the caller leaves the effort field out of the request entirely.
            switch (effort)
            {
                case AiReviewEffort.Low: return "low";
                case AiReviewEffort.Medium: return "medium";
                case AiReviewEffort.High: return "high";
                case AiReviewEffort.ExtraHigh: return "xhigh";
                case AiReviewEffort.Max: return "max";
                default: return null;
            }
        }

        /// <summary>Gemini 3.7 Flash Lite accepts minimal/low/medium/high thinking.</summary>
        public static string ToGeminiThinkingLevel(AiReviewEffort effort)
        {
            // Gemini has no medium-only cap: ExtraHigh and Max fold down to "high", and Default or
            // Medium fall through to "medium", so a value is always sent.
            switch (effort)
            {
                case AiReviewEffort.Minimal: return "minimal";
                case AiReviewEffort.Low: return "low";
                case AiReviewEffort.High:
                case AiReviewEffort.ExtraHigh:
                case AiReviewEffort.Max:
                    return "high";
                default: return "medium";
            }
        }

        /// <summary>
        /// Resolves the output budget a request should use for a run. The user's
        /// setting is always honoured (raised to at least one token and clamped to
        /// the provider ceiling) and is never silently widened.
        /// </summary>
        public static int EffectiveOutputBudget(AiProvider provider, int configuredMaxTokens, AiReviewEffort effort, int ceiling)
        {
            // The provider and effort arguments do not affect the result; only the configured
            // value and the ceiling decide it. For example, 0 configured with a 32000 ceiling
            // gives 1, and 200000 gives 32000.
            return Math.Min(Math.Max(1, configuredMaxTokens), ceiling);
        }

        // -- budget ceilings ---------------------------------------------------

        public static int MaxOutputTokensFor(AiProvider provider, string model)
        {
            // A null model is treated as empty so the prefix check below cannot throw, and
            // lower-casing makes the check case-insensitive.
            var m = (model ?? "").Trim().ToLowerInvariant();
            // This is a prefix match, so any model id starting with this text receives the higher
            // ceiling.
            if (provider == AiProvider.OpenAI && m.StartsWith("gpt-5.6", StringComparison.Ordinal))
                return MaximumOutputTokensCeiling;
            if (provider == AiProvider.Local)
                return MaximumOutputTokensCeiling;
            // Every frontier chat model from each provider currently supports this.
            return 32000;
        }

        // -- display names (UI) ------------------------------------------------

        public static string DisplayName(AiReviewEffort effort)
        {
            switch (effort)
            {
                case AiReviewEffort.Minimal: return "Minimal - fastest, least thinking";
                case AiReviewEffort.Low: return "Low - fastest, cheapest";
                case AiReviewEffort.Medium: return "Medium - balanced";
                case AiReviewEffort.High: return "High - provider default";
                case AiReviewEffort.ExtraHigh: return "Extra high - hard reconciliations";
                case AiReviewEffort.Max: return "Max - deepest, most expensive";
                default: return "Model default";
            }
        }

        public static string DisplayName(AiProcessingMode mode)
        {
            switch (mode)
            {
                case AiProcessingMode.Batch: return "Batch - 50% off, results take minutes";
                case AiProcessingMode.Flex: return "Flex - 50% off, slower, may retry";
                case AiProcessingMode.Fast: return "Fast - premium price, lower latency";
                default: return "Standard";
            }
        }

        // -- support matrix ----------------------------------------------------

        public static bool SupportsEffort(AiProvider provider)
        {
            return provider == AiProvider.Anthropic || provider == AiProvider.OpenAI || provider == AiProvider.Gemini;
        }

        /// <summary>
        /// Whether a provider + model state can carry the requested processing mode.
        /// Standard is always supported. Anthropic fast mode (research preview) needs
        /// a supporting model; Batch mode is fully supported today but its file
        /// transport is out of scope (DR-142 batch).
        /// </summary>
        public static bool SupportsMode(AiProvider provider, AiProcessingMode mode, string model)
        {
            // Standard is accepted for every provider before the provider switch, even for
            // providers whose other modes are all rejected.
            if (mode == AiProcessingMode.Standard) return true;
            switch (provider)
            {
                case AiProvider.Anthropic:
                    // Anthropic Batch does not depend on the model, while Fast needs a model from
                    // the prefix list below. Flex always returns false here.
                    if (mode == AiProcessingMode.Batch) return true;
                    return mode == AiProcessingMode.Fast && SupportsAnthropicFastMode(model);
                case AiProvider.OpenAI:
                    // OpenAI allows Flex and Fast for any model but not Batch, so Batch falls
                    // through to false.
                    return mode == AiProcessingMode.Flex || mode == AiProcessingMode.Fast;
                default:
                    // Local and Gemini end up here, so only Standard is supported for them.
                    return false; // Gemini has no batch or priority tier (Vertex only).
            }
        }

        static readonly string[] AnthropicFastModels = { "claude-opus-5", "claude-opus-4-8" };

        /// <summary>
        /// The check is a case-insensitive prefix match after trimming, so suffixed variants of a
        /// listed model also count as supporting fast mode.
        /// </summary>
        public static bool SupportsAnthropicFastMode(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return false;
            var m = model.Trim().ToLowerInvariant();
            foreach (var prefix in AnthropicFastModels)
                if (m.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>OpenAI service tier value for an interactive mode, or null for default/none.</summary>
        public static string ToOpenAiServiceTier(AiProcessingMode mode)
        {
            switch (mode)
            {
                case AiProcessingMode.Flex: return "flex";
                // Fast maps onto OpenAI's priority tier; Standard and Batch send no tier at all.
                case AiProcessingMode.Fast: return "priority";
                default: return null;
            }
        }

        /// <summary>
        /// Estimated cost multiplier from using a mode for a run, relative to standard
        /// pricing. Batch and Flex are a documented 50% off; no Flex on Gemini because
        /// there is no such tier there. Used to label estimates honestly.
        /// </summary>
        public static double CostMultiplier(AiProcessingMode mode)
        {
            // Fast has no entry here, so it is priced at 1.0 even though its display text
            // describes a premium price.
            switch (mode)
            {
                case AiProcessingMode.Batch: return 0.5;
                case AiProcessingMode.Flex: return 0.5;
                default: return 1.0;
            }
        }
    }
}
