/*
 * Holds the reviewer's data shapes and its persisted settings. A fixed catalog of review
 * categories supplies the prompt definitions and the default selection. Plain records carry one
 * run's findings, token usage, cross-check counts and test or discovery outcomes.
 * AiReviewSettings.Load starts from a default instance and overwrites each field from stored keys,
 * clamping numbers and falling back to defaults for blank or unparseable text; Save writes the
 * same keys back and flushes them. API keys live on the settings object only as DPAPI-protected
 * Base64 and are decrypted on demand, so a key that cannot be unprotected reads as empty and the
 * provider shows as not configured.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Velrinex.Core.Settings;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// One change category the reviewer may run. The definition text goes verbatim
    /// into the reviewer system prompt so it is worth tuning independently of code.
    /// </summary>
    public class AiReviewCategoryDef
    {
        /// <summary>
        /// Stored in EnabledCategoryIds and matched case-insensitively by Find. A saved id that no
        /// longer matches any definition makes Find return null for it.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string PromptDefinition { get; set; }
        /// <summary>
        /// Decides whether the category is in GetDefaultCategoryIds, which seeds new settings and
        /// is used when no selection has ever been saved.
        /// </summary>
        public bool DefaultEnabled { get; set; }
    }

    /// <summary>
    /// The category catalog and its per-category prompt definitions. Definitions are
    /// sharp on purpose: vague definitions ("inconsistencies") produce vague findings.
    /// Findings in categories that are not in this list are rejected before display,
    /// so an unselected category can never sneak back in.
    /// </summary>
    public static class AiReviewCategories
    {
        /// <summary>
        /// Returns the shared list itself, not a copy. A caller that adds or removes items changes
        /// the catalog for every later Find and every later default selection.
        /// </summary>
        public static List<AiReviewCategoryDef> All
        {
            get { return _all; }
        }

        /// <summary>
        /// Linear, case-insensitive scan on Id, with the first match winning. A null or empty id
        /// returns null without scanning. Example: "mathaccuracy" finds the MathAccuracy
        /// definition.
        /// </summary>
        public static AiReviewCategoryDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var def in _all)
                if (string.Equals(def.Id, id, StringComparison.OrdinalIgnoreCase)) return def;
            return null;
        }

        /// <summary>
        /// Built once, when the class is first used; every reader shares this one list.
        /// </summary>
        static readonly List<AiReviewCategoryDef> _all = BuildAll();

        /// <summary>
        /// List order is the order All exposes, so default ids come back in this order. The first
        /// eight definitions are enabled by default; the last two, grammar and compliance, start
        /// off.
        /// </summary>
        static List<AiReviewCategoryDef> BuildAll()
        {
            return new List<AiReviewCategoryDef>
            {
                new AiReviewCategoryDef { Id = "NumericConsistency", DisplayName = "Numbers consistent across slides", DefaultEnabled = true,
                    PromptDefinition = "The same metric quoted with different values on different slides: KPIs (revenue, EBITDA, margins), deal values, share counts, ownership percentages, headcounts, store/customer counts, market sizes (TAM/SAM), valuation ranges, purchase prices, returns (IRR, MOIC, payback). A summary page must agree with its detail pages and the football field must agree with the methodology pages. Match metrics on meaning rather than on identical wording: the same figure is routinely labelled one way as a table column header and another way in a summary box, and scope or case qualifiers are often abbreviated, appended in parentheses, or dropped entirely on the summary page. Two figures under the same case and period must agree even when only one of them names that case." },
                new AiReviewCategoryDef { Id = "MathAccuracy", DisplayName = "Math & calculations", DefaultEnabled = true,
                    PromptDefinition = "Arithmetic that does not tie out: components that do not sum to stated totals, percentages that should sum to 100% but do not (ownership tables, revenue mix, pie-chart style breakdowns), growth rates or CAGRs inconsistent with the underlying start/end values, margins inconsistent with the numerator and denominator shown, implied multiples inconsistent with the EV and metric on the page, per-share values inconsistent with totals and share counts, Sources not equal to Uses, bridge/walk components that do not net to the stated delta, accretion/dilution math. Recompute everything yourself; allow rounding tolerance of one unit in the last displayed digit." },
                new AiReviewCategoryDef { Id = "DatesAndPeriods", DisplayName = "Dates & time periods", DefaultEnabled = true,
                    PromptDefinition = "Fiscal vs calendar year conflation, incorrect A/E/P (actual/estimated/projected) suffixes given today's date, 'as of' dates that differ across slides for the same data, stale references to events that have passed, LTM windows that do not match, projection horizons that differ between slides (e.g. a 5-year plan shown as 4 years elsewhere), mismatched period labels in tables vs narrative." },
                new AiReviewCategoryDef { Id = "UnitsAndCurrency", DisplayName = "Units, currency & magnitude", DefaultEnabled = true,
                    PromptDefinition = "Scaling errors and label inconsistencies: $mm vs $bn vs $k confusion, values implausible by orders of magnitude for the business described, mixed currencies without an FX note, basis points vs percent confusion, inconsistent 'in millions/thousands' table headers vs cell values, the same metric shown with inconsistent decimal precision conventions." },
                new AiReviewCategoryDef { Id = "NamesAndTerminology", DisplayName = "Names & terminology", DefaultEnabled = true,
                    PromptDefinition = "Company or counterparty names spelled or capitalized inconsistently, buyer/seller/target/acquirer roles swapped or confused in the narrative, project codename mixed with the real company name (a confidentiality breach), defined terms that drift ('Adjusted EBITDA' vs 'EBITDA' used interchangeably for the same figure), tickers or legal entity names that do not match." },
                new AiReviewCategoryDef { Id = "NarrativeConsistency", DisplayName = "Narrative vs. data", DefaultEnabled = true,
                    PromptDefinition = "Claims contradicted by data elsewhere in the deck ('market leader' vs a share table showing #3), statements on different slides that contradict each other, unsupported superlatives, a recommendation or conclusion inconsistent with the analysis shown, a strength on one slide listed as a risk on another without reconciliation." },
                new AiReviewCategoryDef { Id = "ChartsAndTables", DisplayName = "Charts & tables coherence", DefaultEnabled = true,
                    PromptDefinition = "Chart or table titles that contradict the data described (e.g. 'Strong growth' over a declining series), legend or series labels inconsistent with the narrative, missing or ambiguous axis/column units, column headers inconsistent with their contents, years or periods out of order, table layouts whose labels do not match the surrounding text." },
                new AiReviewCategoryDef { Id = "Completeness", DisplayName = "Placeholders, footnotes & completeness", DefaultEnabled = true,
                    PromptDefinition = "Judgment-level gaps: footnote markers with no matching footnote and footnotes with no marker, broken cross-references ('see Appendix C' that does not exist, wrong page/slide references), truncated or unfinished sentences, bullets that trail off, duplicated bullets, headings with no content beneath them, data-heavy slides missing source attributions where other slides have them, and content that is obviously a stand-in even though it is not a literal placeholder token (a rounded 'X' figure, a repeated dummy name). Literal placeholder tokens (TBD, XX, ???, lorem ipsum) and spreadsheet error values (#REF!, #DIV/0!) are already detected mechanically before you see the deck - do not spend effort scanning for those." },
                new AiReviewCategoryDef { Id = "GrammarAndStyle", DisplayName = "Grammar, spelling & style", DefaultEnabled = false,
                    PromptDefinition = "Spelling and grammar errors with finance-vocabulary awareness (e.g. principal/principle, discrete/discreet, 'pubic' for 'public'), inconsistent tense or capitalization or punctuation across parallel bullets, inconsistent bullet conventions on the same slide." },
                new AiReviewCategoryDef { Id = "ComplianceRedFlags", DisplayName = "Compliance & confidentiality", DefaultEnabled = false,
                    PromptDefinition = "Promissory or guarantee language inappropriate for financial communications ('guaranteed returns', 'will achieve'), confidentiality concerns such as codename/real-name mixing or client-identifying details in a deck marked confidential, missing disclaimer references where the deck structure implies one should exist." }
            };
        }
    }

    /// <summary>
    /// One reviewer finding. Plain strings on purpose: it is deserialized from
    /// model output and bound directly to the findings grid.
    /// </summary>
    public class AiReviewFinding
    {
        /// <summary>
        /// Holds a catalog Id as plain text, whatever the model returned.
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// SeverityRank turns this text into a sort key.
        /// </summary>
        public string Severity { get; set; } // High / Medium / Low (model confidence only, not materiality)
        public string Issue { get; set; }
        public string Evidence { get; set; }
        public string Fix { get; set; }

        // Copilot-style extensions (filled in while mapping/enriching; the model
        // may omit them entirely).
        public List<int> Slides { get; set; } = new List<int>();
        /// <summary>
        /// Defaults to "Medium", so a finding whose confidence is never filled in gets a
        /// ConfidenceRank of 1.
        /// </summary>
        public string Confidence { get; set; } = "Medium"; // High / Medium / Low
        /// <summary>
        /// Stays null unless mapping or enrichment sets it.
        /// </summary>
        public string CandidateId { get; set; }
        public AiFindingDisposition Disposition { get; set; }
        /// <summary>
        /// Defaults to "model" for any finding that nothing else relabels.
        /// </summary>
        public string DetectionSource { get; set; } = "model"; // model | structural candidate | both

        /// <summary>
        /// Sort key where lower sorts first: High is 0, Medium 1 and Low 2, compared
        /// case-insensitively. Null, empty or any other text ranks 3, so unrecognised severities
        /// fall after all known ones in an ascending sort. Example: "high" gives 0 and "Critical"
        /// gives 3.
        /// </summary>
        public int SeverityRank
        {
            get
            {
                if (string.Equals(Severity, "High", StringComparison.OrdinalIgnoreCase)) return 0;
                if (string.Equals(Severity, "Medium", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(Severity, "Low", StringComparison.OrdinalIgnoreCase)) return 2;
                return 3;
            }
        }

        /// <summary>
        /// Uses the same scale as SeverityRank, applied to Confidence. The "Medium" default gives
        /// 1.
        /// </summary>
        public int ConfidenceRank
        {
            get
            {
                if (string.Equals(Confidence, "High", StringComparison.OrdinalIgnoreCase)) return 0;
                if (string.Equals(Confidence, "Medium", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(Confidence, "Low", StringComparison.OrdinalIgnoreCase)) return 2;
                return 3;
            }
        }

        /// <summary>
        /// Text for the grid column. A null or empty list shows "-". Otherwise the numbers are
        /// joined with ", " in stored order, with no sorting or de-duplication. Example: [3, 1, 3]
        /// shows as "3, 1, 3".
        /// </summary>
        public string SlidesDisplay
        {
            get
            {
                if (Slides == null || Slides.Count == 0) return "-";
                return string.Join(", ", Slides);
            }
        }
    }

    /// <summary>Token accounting for one provider call. Unknowns are reported as zero.</summary>
    public class AiUsage
    {
        /// <summary>
        /// Per-call counts; a field the provider did not report stays at its default of zero.
        /// </summary>
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int CacheReadTokens { get; set; }
        public int CacheWriteTokens { get; set; }
        public int ReasoningTokens { get; set; } // thinking/reasoning spend, 0 when the provider gives no split
    }

    public class AiReviewResponse
    {
        /// <summary>
        /// The collections and Usage below start non-null, so even a response built for a failed
        /// call has empty lists and zeroed usage for callers to read.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<AiReviewFinding> Findings { get; set; } = new List<AiReviewFinding>();
        public string ModelUsed { get; set; }
        public AiUsage Usage { get; set; } = new AiUsage();
        /// <summary>
        /// Unparsed model text kept alongside the parsed Findings.
        /// </summary>
        public string RawText { get; set; }
        public double DurationSeconds { get; set; }

        // Cross-check stats from this run (DR-143).
        public int CandidateConflicts { get; set; }
        /// <summary>
        /// Metric mentions gathered during the cross-check; the counts below summarise that phase.
        /// </summary>
        public List<AiMetricMention> Claims { get; set; } = new List<AiMetricMention>();
        public int MetricMentionsScanned { get; set; }
        public int ComparableMetricGroups { get; set; }
        public int ConfirmedMetricConflicts { get; set; }
        public int PossibleMetricConflicts { get; set; }

        // Budget/truncation and gating (DR-143 artifact checks, DR-147 completion gate).
        public int OutputBudget { get; set; }
        /// <summary>
        /// Records whether output was cut off; nothing in this class derives it from OutputBudget.
        /// </summary>
        public bool Truncated { get; set; }
        /// <summary>
        /// Defaults to true, so a response counts as complete unless the run sets this to false.
        /// </summary>
        public bool ReviewComplete { get; set; } = true;
        public string CrossCheckStatus { get; set; } // Complete | Partial - <why>
        /// <summary>
        /// Free-text notes appended per phase; starts empty.
        /// </summary>
        public List<string> PhaseDiagnostics { get; set; } = new List<string>();
    }

    public class AiTestResult
    {
        /// <summary>
        /// Outcome of a connection test: a flag plus a message for display.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class LocalModelDiscoveryResult
    {
        /// <summary>
        /// Result of probing a local endpoint; Models starts empty so callers can list it without a
        /// null check.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string NormalizedEndpoint { get; set; }
        public List<string> Models { get; set; } = new List<string>();
    }

    /// <summary>
    /// DPAPI CurrentUser protection for the API key so it never sits in settings.json in
    /// plaintext. Fail-closed: if unprotect fails (roaming to another machine/user), the
    /// key resolves to empty and the UI shows "not configured" rather than crashing.
    /// </summary>
    public static class ApiKeyProtector
    {
        /// <summary>
        /// Fixed UTF-8 bytes passed as extra entropy to both Protect and Unprotect. Both calls must
        /// use the same bytes, so changing this string makes every stored key fail to unprotect and
        /// resolve to empty.
        /// </summary>
        static readonly byte[] _entropy = Encoding.UTF8.GetBytes("Velrinex.AiReview.v1");

        /// <summary>
        /// Null or empty input returns "" without calling DPAPI. Otherwise the UTF-8 bytes are
        /// encrypted for the current Windows user and Base64-encoded for text storage. Any
        /// exception also returns "", so a failed protect ends up stored as no key rather than
        /// throwing.
        /// </summary>
        public static string Protect(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext)) return "";
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plaintext);
                var protectedBytes = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reverses Protect: Base64 decode, DPAPI unprotect with the same entropy and scope, then
        /// UTF-8 decode. Malformed Base64, another user or machine, or altered data all end in the
        /// catch and return "".
        /// </summary>
        public static string Unprotect(string protectedBase64)
        {
            if (string.IsNullOrEmpty(protectedBase64)) return "";
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), _entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// User settings for the Deck AI Review feature. Settings-driven for the default
    /// model and token ceiling so the feature keeps working when a provider changes
    /// its defaults. The key is persisted DPAPI-protected, never in plaintext.
    /// </summary>
    public class AiReviewSettings
    {
        // Defaults: latest frontier model per provider (Anthropic Claude Opus 5, OpenAI
        // GPT-5.6 Terra, Gemini 3.7 Flash) so the tool uses current AI out of the box;
        // editable in place when the model retires or a newer one ships (DR-145).
        const string DefaultAnthropicModel = "claude-opus-5";
        /// <summary>
        /// Fallbacks used by Load when a stored value is blank. The property initializers below
        /// repeat the same literals for freshly constructed instances.
        /// </summary>
        const string DefaultOpenAIModel = "gpt-5.6-terra";
        const string DefaultGeminiModel = "gemini-3.7-flash";
        /// <summary>
        /// Empty on purpose. IsConfigured needs a non-blank LocalModel, so a new Local setup stays
        /// unconfigured until a model is chosen.
        /// </summary>
        const string DefaultLocalModel = ""; // discovered from the endpoint
        /// <summary>
        /// Used as the default endpoint for a new instance and as the fallback when the stored
        /// endpoint is blank.
        /// </summary>
        const string DefaultLocalEndpoint = "http://localhost:11434/v1";
        const string DefaultAdvisorModel = "claude-opus-5"; // latest frontier as the default advisor too
        /// <summary>
        /// Upper bound that Load clamps MaxOutputTokens to; the lower bound is 256.
        /// </summary>
        public const int MaxOutputTokensCeiling = 128000;

        // Sentinel stored when the user has explicitly turned every category off, so that
        // state survives a settings round trip instead of being mistaken for "use defaults".
        const string NoCategoriesSentinel = "none";

        /// <summary>
        /// Each field holds Base64 ciphertext, never plaintext. Load reads these fields and Save
        /// writes them without decrypting, so a save and reload does not re-encrypt anything.
        /// </summary>
        string _anthropicKeyProtected = "";
        string _openAIKeyProtected = "";
        string _geminiKeyProtected = "";
        string _localKeyProtected = "";

        /// <summary>
        /// A new instance gets the enum's zero value. Load falls back to Anthropic when the stored
        /// text does not parse.
        /// </summary>
        public AiProvider Provider { get; set; }

        public string AnthropicModel { get; set; } = "claude-opus-5";
        public string OpenAIModel { get; set; } = "gpt-5.6-terra";
        public string GeminiModel { get; set; } = "gemini-3.7-flash";
        public string LocalModel { get; set; } = "";
        public string LocalEndpoint { get; set; } = "http://localhost:11434/v1";

        /// <summary>
        /// Load clamps this to 256..128000, but the setter does not. A value set in code is saved
        /// as given and clamped only on the next Load.
        /// </summary>
        public int MaxOutputTokens { get; set; } = 4096;
        /// <summary>
        /// Load clamps the timeout to 30..1800 seconds and MaxFindings to 5..100.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;
        public int MaxFindings { get; set; } = 40;
        /// <summary>
        /// A new instance gets the enum's zero value; Load uses AiReviewEffort.Default for text
        /// that is missing or unparseable.
        /// </summary>
        public AiReviewEffort Effort { get; set; }
        public AiProcessingMode ProcessingMode { get; set; } = AiProcessingMode.Standard;

        /// <summary>Batch mode, persisted setting. Mirrors ProcessingMode=Batch.</summary>
        public bool UseBatchMode
        {
            // True only when the mode is Batch. Setting true forces Batch. Setting false resets
            // Batch to Standard but leaves Flex or Fast untouched. Example: with Fast selected,
            // assigning false keeps Fast.
            get { return ProcessingMode == AiProcessingMode.Batch; }
            set
            {
                if (value) ProcessingMode = AiProcessingMode.Batch;
                else if (ProcessingMode == AiProcessingMode.Batch) ProcessingMode = AiProcessingMode.Standard;
            }
        }

        public bool IncludeSpeakerNotes { get; set; } = false;
        public bool CrossCheckNumbers { get; set; } = true;
        public bool ExtendedCache { get; set; } = false;

        /// <summary>
        /// The advisor switch and model are persisted like the others; nothing in this class reads
        /// them beyond load and save.
        /// </summary>
        public bool UseAdvisor { get; set; } = false;
        public string AdvisorModel { get; set; } = "claude-opus-5";

        /// <summary>Ids of the enabled categories. Never null after Load/deserialize.</summary>
        public List<string> EnabledCategoryIds { get; set; }

        /// <summary>
        /// Seeds the default categories, so a new instance never has a null list before Load
        /// replaces it.
        /// </summary>
        public AiReviewSettings()
        {
            EnabledCategoryIds = GetDefaultCategoryIds();
        }

        /// <summary>
        /// Decrypts on every call. The result is empty when nothing is stored, when the provider is
        /// not one of the four with a key slot, or when unprotect fails; in each case IsConfigured
        /// is false for a key-based provider.
        /// </summary>
        public string GetApiKey(AiProvider provider)
        {
            var protectedValue = GetProtectedKey(provider);
            if (string.IsNullOrEmpty(protectedValue)) return "";
            return ApiKeyProtector.Unprotect(protectedValue);
        }

        /// <summary>
        /// A null or empty key clears the slot; otherwise the key is protected first. If Protect
        /// fails, the slot becomes "", which also clears the key. Providers outside the four cases
        /// are ignored, and nothing is persisted until Save runs.
        /// </summary>
        public void SetApiKey(AiProvider provider, string plaintextKey)
        {
            var protectedValue = string.IsNullOrEmpty(plaintextKey) ? "" : ApiKeyProtector.Protect(plaintextKey);
            switch (provider)
            {
                case AiProvider.Anthropic: _anthropicKeyProtected = protectedValue; break;
                case AiProvider.OpenAI: _openAIKeyProtected = protectedValue; break;
                case AiProvider.Gemini: _geminiKeyProtected = protectedValue; break;
                case AiProvider.Local: _localKeyProtected = protectedValue; break;
            }
        }

        /// <summary>
        /// Any provider value other than the three named cases falls through to AnthropicModel.
        /// </summary>
        public string ActiveModel
        {
            get
            {
                switch (Provider)
                {
                    case AiProvider.OpenAI: return OpenAIModel;
                    case AiProvider.Gemini: return GeminiModel;
                    case AiProvider.Local: return LocalModel;
                    default: return AnthropicModel;
                }
            }
        }

        /// <summary>
        /// Local needs both a non-blank endpoint and a non-blank model, and no key. Every other
        /// provider needs a stored key that decrypts to a non-empty string.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                if (Provider == AiProvider.Local)
                    return !string.IsNullOrWhiteSpace(LocalEndpoint) && !string.IsNullOrWhiteSpace(LocalModel);
                return !string.IsNullOrEmpty(GetApiKey(Provider));
            }
        }

        /// <summary>
        /// Any unlisted provider value falls through to the Claude label, matching ActiveModel's
        /// fallback.
        /// </summary>
        public string ProviderDisplayName
        {
            get
            {
                switch (Provider)
                {
                    case AiProvider.OpenAI: return "ChatGPT (OpenAI)";
                    case AiProvider.Gemini: return "Gemini (Google)";
                    case AiProvider.Local: return "Local model";
                    default: return "Claude (Anthropic)";
                }
            }
        }

        /// <summary>
        /// Starts from the constructor's defaults, then replaces each field from SettingsManager.
        /// Missing keys take the given defaults, numbers are clamped, and parse failures fall back
        /// instead of throwing.
        /// </summary>
        public static AiReviewSettings Load()
        {
            var settings = new AiReviewSettings();
            var manager = SettingsManager.Instance;

            AiProvider provider;
            // The parse is case-insensitive; unparseable text becomes Anthropic.
            var providerText = manager.GetString("AiReview.Provider", AiProvider.Anthropic.ToString());
            if (!Enum.TryParse(providerText, true, out provider)) provider = AiProvider.Anthropic;
            settings.Provider = provider;

            // Blank or whitespace-only stored values fall back to the defaults, so these models
            // never load as empty. A non-blank value is kept untrimmed.
            settings.AnthropicModel = NonEmpty(manager.GetString("AiReview.AnthropicModel", DefaultAnthropicModel), DefaultAnthropicModel);
            settings.OpenAIModel = NonEmpty(manager.GetString("AiReview.OpenAIModel", DefaultOpenAIModel), DefaultOpenAIModel);
            // Always reset to the default, whatever Save wrote under AiReview.GeminiModel.
            settings.GeminiModel = DefaultGeminiModel; // fixed, not loaded
            // Trimmed but given no fallback, so a blank stored model loads as empty and leaves
            // Local unconfigured.
            settings.LocalModel = (manager.GetString("AiReview.LocalModel", DefaultLocalModel) ?? "").Trim();
            settings.LocalEndpoint = NonEmpty(manager.GetString("AiReview.LocalEndpoint", DefaultLocalEndpoint), DefaultLocalEndpoint);

            // Read as stored ciphertext. A key protected under another user only shows up as empty
            // later, in GetApiKey.
            settings._anthropicKeyProtected = manager.GetString("AiReview.AnthropicKeyProtected", "");
            settings._openAIKeyProtected = manager.GetString("AiReview.OpenAIKeyProtected", "");
            settings._geminiKeyProtected = manager.GetString("AiReview.GeminiKeyProtected", "");
            settings._localKeyProtected = manager.GetString("AiReview.LocalKeyProtected", "");

            // Examples: a stored 100 becomes 256, a stored 200000 becomes 128000, and a missing
            // key gives 4096.
            settings.MaxOutputTokens = Clamp(manager.GetInt("AiReview.MaxOutputTokens", 4096), 256, MaxOutputTokensCeiling);
            settings.TimeoutSeconds = Clamp(manager.GetInt("AiReview.TimeoutSeconds", 300), 30, 1800);
            settings.MaxFindings = Clamp(manager.GetInt("AiReview.MaxFindings", 40), 5, 100);
            settings.IncludeSpeakerNotes = manager.GetBool("AiReview.IncludeSpeakerNotes", false);
            settings.CrossCheckNumbers = manager.GetBool("AiReview.CrossCheckNumbers", true);

            AiReviewEffort effort;
            if (!Enum.TryParse(manager.GetString("AiReview.Effort", AiReviewEffort.Default.ToString()), true, out effort))
                effort = AiReviewEffort.Default;
            settings.Effort = effort;

            // DR-148: the explicit enum is authoritative once saved; a pre-enum boolean
            // setting still maps (true -> Batch, false -> Standard) for upgrades.
            var modeText = manager.GetString("AiReview.ProcessingMode", "");
            AiProcessingMode mode;
            // Blank mode text falls back to the boolean key: true gives Batch, false gives
            // Standard. Non-blank text that does not parse gives Standard, and the boolean is not
            // consulted.
            if (string.IsNullOrWhiteSpace(modeText))
                mode = manager.GetBool("AiReview.UseBatchMode", false) ? AiProcessingMode.Batch : AiProcessingMode.Standard;
            else if (!Enum.TryParse(modeText, true, out mode))
                mode = AiProcessingMode.Standard;
            settings.ProcessingMode = mode;
            settings.ExtendedCache = manager.GetBool("AiReview.ExtendedCache", false);
            settings.UseAdvisor = manager.GetBool("AiReview.UseAdvisor", false);
            // Blank advisor text falls back to the default advisor model.
            settings.AdvisorModel = NonEmpty(manager.GetString("AiReview.AdvisorModel", DefaultAdvisorModel), DefaultAdvisorModel);

            // An empty string means nothing was saved, so the defaults apply. The sentinel in any
            // casing means an explicit empty selection. Anything else is split on commas and
            // trimmed, with empty pieces dropped. Ids are not checked against the catalog and
            // duplicates are kept. Example: " MathAccuracy, ,DatesAndPeriods" gives [MathAccuracy,
            // DatesAndPeriods].
            var savedCategories = manager.GetString("AiReview.EnabledCategories", "");
            if (string.IsNullOrEmpty(savedCategories))
            {
                settings.EnabledCategoryIds = GetDefaultCategoryIds();
            }
            else if (string.Equals(savedCategories, NoCategoriesSentinel, StringComparison.OrdinalIgnoreCase))
            {
                settings.EnabledCategoryIds = new List<string>();
            }
            else
            {
                var parsed = new List<string>();
                foreach (var part in savedCategories.Split(','))
                {
                    var id = part.Trim();
                    if (id.Length > 0) parsed.Add(id);
                }
                settings.EnabledCategoryIds = parsed;
            }

            return settings;
        }

        /// <summary>
        /// Writes every key and then calls manager.Save to persist them. ProcessingMode is written
        /// both as the enum text and as the derived boolean; Load reads the boolean only when the
        /// enum text is blank.
        /// </summary>
        public void Save()
        {
            var manager = SettingsManager.Instance;
            manager.SetString("AiReview.Provider", Provider.ToString());
            // Null model strings are saved as empty; on the next Load, NonEmpty turns them back
            // into defaults, except for the local model, which stays empty.
            manager.SetString("AiReview.AnthropicModel", AnthropicModel ?? "");
            manager.SetString("AiReview.OpenAIModel", OpenAIModel ?? "");
            manager.SetString("AiReview.GeminiModel", GeminiModel ?? "");
            manager.SetString("AiReview.LocalModel", LocalModel ?? "");
            manager.SetString("AiReview.LocalEndpoint", LocalEndpoint ?? "");

            manager.SetString("AiReview.AnthropicKeyProtected", _anthropicKeyProtected ?? "");
            manager.SetString("AiReview.OpenAIKeyProtected", _openAIKeyProtected ?? "");
            manager.SetString("AiReview.GeminiKeyProtected", _geminiKeyProtected ?? "");
            manager.SetString("AiReview.LocalKeyProtected", _localKeyProtected ?? "");

            // Numbers are saved as they are; clamping happens only when Load reads them back.
            manager.SetInt("AiReview.MaxOutputTokens", MaxOutputTokens);
            manager.SetInt("AiReview.TimeoutSeconds", TimeoutSeconds);
            manager.SetInt("AiReview.MaxFindings", MaxFindings);
            manager.SetBool("AiReview.IncludeSpeakerNotes", IncludeSpeakerNotes);
            manager.SetBool("AiReview.CrossCheckNumbers", CrossCheckNumbers);
            manager.SetString("AiReview.Effort", Effort.ToString());
            manager.SetString("AiReview.ProcessingMode", ProcessingMode.ToString());
            manager.SetBool("AiReview.UseBatchMode", UseBatchMode);
            manager.SetBool("AiReview.ExtendedCache", ExtendedCache);
            manager.SetBool("AiReview.UseAdvisor", UseAdvisor);
            manager.SetString("AiReview.AdvisorModel", AdvisorModel ?? "");

            // A null or empty list is saved as the sentinel so Load restores an empty selection
            // instead of the defaults. Otherwise ids are joined with commas, which Load splits
            // again.
            var serialized = EnabledCategoryIds == null || EnabledCategoryIds.Count == 0
                ? NoCategoriesSentinel
                : string.Join(",", EnabledCategoryIds);
            manager.SetString("AiReview.EnabledCategories", serialized);
            manager.Save();
        }

        /// <summary>
        /// Returns the raw ciphertext slot; an unknown provider gets "", which GetApiKey treats as
        /// no key.
        /// </summary>
        string GetProtectedKey(AiProvider provider)
        {
            switch (provider)
            {
                case AiProvider.Anthropic: return _anthropicKeyProtected;
                case AiProvider.OpenAI: return _openAIKeyProtected;
                case AiProvider.Gemini: return _geminiKeyProtected;
                case AiProvider.Local: return _localKeyProtected;
                default: return "";
            }
        }

        /// <summary>
        /// Builds a new list on each call, so the caller owns it and may change it without touching
        /// the catalog.
        /// </summary>
        static List<string> GetDefaultCategoryIds()
        {
            var ids = new List<string>();
            foreach (var def in AiReviewCategories.All)
                if (def.DefaultEnabled) ids.Add(def.Id);
            return ids;
        }

        /// <summary>
        /// Treats null, empty and whitespace-only text the same way; a value that is kept is not
        /// trimmed.
        /// </summary>
        static string NonEmpty(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Inclusive bounds, checked against min first. Example: Clamp(10, 30, 1800) gives 30 and
        /// Clamp(2000, 30, 1800) gives 1800.
        /// </summary>
        static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
