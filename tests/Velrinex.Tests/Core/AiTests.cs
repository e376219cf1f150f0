/*
 * Checks the review pipeline's parts against fixed text decks: arithmetic tie-outs and placeholder
 * checks, parsing of model replies, prompt building, local endpoint validation, structured-output
 * downgrades and the mode remembered for them, pricing lookup, and the orchestrator when the model
 * endpoint is refused. Deck plants a known set of flaws, so several tests reuse it and assert
 * exact counts of candidates and findings. The output-mode test writes to the shared settings
 * store and reloads it from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Velrinex.Core.AI;
using Velrinex.Core.Settings;
using Xunit;

namespace Velrinex.Tests
{
    public class AiTests
    {
        /// <summary>
        /// Planted flaws: on slide 1 the FY24E column sums to 45.5 + 66.1 = 111.6 against a stated
        /// 112.0, and 100 to 112 is 12.0% growth against a stated 15%. On slide 2 the shares sum to
        /// 60 + 25 + 10 = 95%, and the text holds #DIV/0! and XX. The recurring "Draft - TBD" spans
        /// slides 1-3. The FY23A column sums to 100.0 and ties. On slide 3, 10% a year over three
        /// years takes 100 to 133.1, so that also ties and must not be flagged.
        /// </summary>
        private const string Deck = @"DECK: Project Falcon.pptx — 3 slide(s) included of 3 total.
RECURRING TEXT (appears on most slides; listed once here, omitted below):
- ""Draft - TBD"" (slides 1-3)

=== SLIDE 1 ===
TITLE: Financial summary
TABLE 4x3 source=""Table 1"":
| Segment | FY23A | FY24E |
| Retail | 40.0 | 45.5 |
| Wholesale | 60.0 | 66.1 |
| Total revenue | 100.0 | 112.0 |
Revenue grew 15% from $100m to $112m.

=== SLIDE 2 ===
TITLE: Ownership
TABLE 4x2 source=""Cap table"":
| Holder | Ownership % |
| Sponsor | 60% |
| Management | 25% |
| Co-invest | 10% |
EBITDA margin of #DIV/0! and a price of $XXm

=== SLIDE 3 ===
TITLE: Outlook
Revenue CAGR of 10% from $100m in 2024 to $133m in 2027.
";

        [Fact]
        public void Math_FindsBrokenTotalShareSumAndGrowth_ButNotFiguresThatTie()
        {
            List<AiMetricConflict> candidates = AiDeterministicMath.FindCandidates(Deck).ToList();

            Assert.Equal(3, candidates.Count);
            AiMetricConflict total = candidates.Single(c => c.Label.StartsWith("Total revenue", StringComparison.Ordinal));
            Assert.Equal("Total revenue (FY24E)", total.Label);
            // Mentions list the stated figure first, then the sum recomputed from the rows above
            // it.
            Assert.Equal(new[] { "112.0", "111.6" }, total.Mentions.Select(m => m.Value));
            Assert.Contains(candidates, c => c.Slides.SequenceEqual(new[] { 2 }) && c.Mentions[0].Value == "95%");
            // Stated growth first, then the growth recomputed from the two amounts: (112 - 100) /
            // 100 = 12.0%.
            Assert.Contains(candidates, c => c.Slides.SequenceEqual(new[] { 1 }) && c.Mentions.Select(m => m.Value).SequenceEqual(new[] { "15%", "12.0%" }));
            Assert.All(candidates, c => Assert.StartsWith("math-", c.CandidateId));
            // A second run yields the same ids in the same order, so ids are stable for the same
            // deck text.
            Assert.Equal(candidates.Select(c => c.CandidateId), AiDeterministicMath.FindCandidates(Deck).Select(c => c.CandidateId));
        }

        [Fact]
        public void Math_AcceptsSubtotalsLessRowsAndGrowthThatTie()
        {
            // Every block ties. Subtotal is 10.4 + 20.4 = 30.8. Total is 30.8 + 5.0 - 1.0 = 34.8
            // with the Less row subtracted, and 32 + 6 - 2 = 36. YoY 100 to 110 is 10% and 20 to
            // 25 is 25%. Term loan and notes give the 500 of total debt. The $120m sentence states
            // no revenue growth rate, and 10% a year over two years takes 100 to 121.
            const string deck = @"=== SLIDE 4 ===
TABLE 7x3 source=""P&L"":
| | 2023 | 2024 |
| Product A | 10.4 | 12 |
| Product B | 20.4 | 20 |
| Subtotal | 30.8 | 32 |
| Services | 5.0 | 6 |
| Less: discounts | 1.0 | 2 |
| Total | 34.8 | 36 |
TABLE 4x4 source=""Growth"":
| | 2023 | 2024 | YoY |
| Revenue | 100 | 110 | 10% |
| % growth | | 10% | |
| EBITDA | 20 | 25 | 25% |
| Revenue growth | | 10% | |
TABLE 4x2 source=""Debt"":
| Cash | (50) |
| Term loan | 300 |
| Notes | 200 |
| Total debt | 500 |
Revenue grew from $100m to $120m, while margin rose 2%.
Sales rose 10% from $100m in 2023 to $121m in 2025.";

            Assert.Empty(AiDeterministicMath.FindCandidates(deck));
            // Null text yields an empty sequence rather than an exception.
            Assert.Empty(AiDeterministicMath.FindCandidates(null));
        }

        [Fact]
        public void Checks_FindPlaceholdersAndExcelErrors_PerSlide()
        {
            List<AiReviewFinding> findings = AiDeterministicChecks.Run(Deck);

            // One finding per issue, not per slide: the recurring TBD yields a single finding that
            // names slides 1, 2 and 3.
            Assert.Equal(3, findings.Count);
            AiReviewFinding tbd = findings.Single(f => f.Issue.Contains("\"TBD\""));
            Assert.Equal(new[] { 1, 2, 3 }, tbd.Slides);
            AiReviewFinding error = findings.Single(f => f.Issue.Contains("#DIV/0!"));
            Assert.Equal(("High", 2, "Completeness"), (error.Severity, error.Slides.Single(), error.Category));
            Assert.Contains(findings, f => f.Issue.Contains("\"XX\"") && f.Slides.Single() == 2);
            // None of these near misses is reported: XX within XXL, TBD within Tbdx, ?? and N/A.
            Assert.Empty(AiDeterministicChecks.Run("=== SLIDE 1 ===\nXXL sizes, Tbdx, FY2025 ?? and N/A"));
        }

        [Fact]
        public void Parser_ReadsFencedReply_DropsUnknownCategories_AndNeverReturnsNull()
        {
            // The JSON sits in a fenced block after prose. The first finding has an unsorted slide
            // list and lower-case category and severity; the second has an unknown category.
            const string reply = "Here is my review:\n```json\n{\"findings\":[" +
                "{\"slides\":[3,1],\"category\":\"mathaccuracy\",\"severity\":\"high\",\"confidence\":\"High\",\"detection_source\":\"quantitative\",\"candidate_id\":\"math-1234abcd\",\"issue\":\"Total does not tie\",\"evidence\":\"100 vs 112\",\"fix\":\"Restate\"}," +
                "{\"slides\":[2],\"category\":\"Astrology\",\"severity\":\"Low\",\"confidence\":\"Low\",\"detection_source\":\"narrative\",\"candidate_id\":\"\",\"issue\":\"x\",\"evidence\":\"y\",\"fix\":\"z\"}]}\n```";

            AiReviewFinding finding = AiReviewParser.ParseFindings(reply).Single();

            // Category and severity come back in their canonical casing, and the unknown-category
            // finding is gone.
            Assert.Equal(("MathAccuracy", "High", "math-1234abcd"), (finding.Category, finding.Severity, finding.CandidateId));
            // Slide numbers come back sorted ascending.
            Assert.Equal(new[] { 1, 3 }, finding.Slides);
            // Confirmed here, for a finding with High confidence, a quantitative source and a
            // candidate id.
            Assert.Equal(AiFindingDisposition.Confirmed, finding.Disposition);
            // Unparsable text and null both give an empty list, never null.
            Assert.Empty(AiReviewParser.ParseFindings("not json {at all"));
            Assert.Empty(AiReviewParser.ParseFindings(null));
        }

        [Fact]
        public void Parser_KeepsCompleteFindingsOfATruncatedPromptOnlyReply()
        {
            // The reply breaks off inside the second finding's issue string. The first finding
            // gives slides as a comma-separated string, uses a display-name category, and has
            // braces inside a string that must not be read as JSON structure.
            const string reply = "{\"findings\":[{\"slides\":\"2, 5\",\"category\":\"Names & terminology\",\"severity\":\"Medium\",\"issue\":\"Codename {Falcon} mixed with real name\"}," +
                                 "{\"slides\":[4],\"category\":\"DatesAndPeriods\",\"issue\":\"FY24 shown as";

            AiReviewFinding finding = AiReviewParser.ParseFindings(reply).Single();

            // The display name maps to the category id, and the cut-off second finding is dropped.
            Assert.Equal("NamesAndTerminology", finding.Category);
            Assert.Equal(new[] { 2, 5 }, finding.Slides);
            // Possible for a finding whose reply gives no confidence, source or candidate id.
            Assert.Equal(AiFindingDisposition.Possible, finding.Disposition);
        }

        [Fact]
        public void Prompts_NameCategoriesCandidatesAndTheReplySchema()
        {
            // Only two categories are passed, so the instructions must name those two and no
            // others.
            var categories = AiReviewCategories.All.Where(c => c.Id == "MathAccuracy" || c.Id == "DatesAndPeriods").ToList();
            List<AiMetricConflict> candidates = AiDeterministicMath.FindCandidates(Deck).ToList();

            string instructions = AiReviewPromptBuilder.BuildInstructions(categories, "slides 1-3", 25, new DateTime(2026, 12, 13), candidates);
            string system = AiReviewPromptBuilder.BuildSystemPrompt();

            Assert.Contains("- MathAccuracy (Math & calculations): Arithmetic that does not tie out", instructions);
            Assert.Contains("DatesAndPeriods", instructions);
            Assert.DoesNotContain("GrammarAndStyle", instructions);
            Assert.All(candidates, c => Assert.Contains(c.CandidateId, instructions));
            // The review date is written in year-month-day form.
            Assert.Contains("2026-12-13", instructions);
            Assert.Contains("at most 25 findings", instructions);
            foreach (string field in new[] { "slides", "category", "severity", "confidence", "detection_source", "candidate_id", "issue", "evidence", "fix" })
                Assert.Contains("\"" + field + "\"", system);
            // Repeated calls return the very same string instance.
            Assert.Same(system, AiReviewPromptBuilder.BuildSystemPrompt());
            // Null and zero arguments still produce instructions that show the empty-findings
            // reply shape.
            Assert.Contains("{\"findings\":[]}", AiReviewPromptBuilder.BuildInstructions(null, null, 0, DateTime.Today, null));
        }

        [Fact]
        public void Endpoint_AcceptsLocalhostAndPrivateHosts_RefusesPublicAndMalformed()
        {
            // Surrounding spaces and a trailing slash are dropped, a missing scheme becomes http,
            // and /v1 is appended.
            LocalEndpointValidationResult local = AiLocalModelSupport.ValidateEndpoint(" localhost:11434/ ", 5, CancellationToken.None);
            Assert.True(local.Success, local.ErrorMessage);
            Assert.Equal("http://localhost:11434/v1", local.NormalizedEndpoint);
            // Chat and model-list URLs are built by appending their paths to the normalized
            // endpoint.
            Assert.Equal("http://localhost:11434/v1/chat/completions", AiLocalModelSupport.BuildChatUrl(local.NormalizedEndpoint));
            Assert.Equal("http://localhost:11434/v1/models", AiLocalModelSupport.BuildModelsUrl(local.NormalizedEndpoint));

            // A private-range LAN host passes, and a full chat/completions URL is accepted as
            // input.
            Assert.True(AiLocalModelSupport.ValidateEndpoint("http://192.168.1.20:1234/v1/chat/completions", 5, CancellationToken.None).Success);
            // A trailing /models is cut back to the base path, and the bracketed IPv6 loopback
            // host is kept.
            Assert.Equal("http://[::1]:8080/api/v1", AiLocalModelSupport.ValidateEndpoint("http://[::1]:8080/api/v1/models", 5, CancellationToken.None).NormalizedEndpoint);

            // A public address is refused with a message that the orchestrator test below also
            // matches.
            LocalEndpointValidationResult publicHost = AiLocalModelSupport.ValidateEndpoint("https://203.0.113.7/v1", 5, CancellationToken.None);
            Assert.False(publicHost.Success);
            Assert.Contains("Public endpoints are blocked", publicHost.ErrorMessage);
            // Non-HTTP schemes and empty input both fail.
            Assert.False(AiLocalModelSupport.ValidateEndpoint("ftp://localhost/v1", 5, CancellationToken.None).Success);
            Assert.False(AiLocalModelSupport.ValidateEndpoint("", 5, CancellationToken.None).Success);

            // A loopback host and port with no scheme counts as loopback; a private address that
            // is not loopback does not.
            Assert.True(AiLocalModelSupport.LooksLoopback("127.0.0.1:1234"));
            Assert.False(AiLocalModelSupport.LooksLoopback("http://10.0.0.5:11434/v1"));
        }

        [Fact]
        public void OutputMode_DowngradeChainEnds_AndTheWorkingModeIsRemembered()
        {
            var mode = LocalStructuredOutputMode.JsonSchema;
            var tried = new List<LocalStructuredOutputMode> { mode };
            // Keeps downgrading while a 400 reply says the format is unsupported; the cap of 10
            // stops the loop if the chain never ends.
            while (AiLocalModelSupport.ShouldDowngradeStructuredOutput(400, mode, "{\"error\":\"response_format json_schema is not supported\"}") && tried.Count < 10)
                tried.Add(mode = AiLocalModelSupport.Downgrade(mode));

            Assert.Equal(new[] { LocalStructuredOutputMode.StrictSchema, LocalStructuredOutputMode.JsonObject, LocalStructuredOutputMode.PromptOnly }, tried.ToArray());
            // Neither an auth failure nor a 400 unrelated to the response format triggers a
            // downgrade.
            Assert.False(AiLocalModelSupport.ShouldDowngradeStructuredOutput(401, LocalStructuredOutputMode.JsonSchema, "invalid api key format"));
            Assert.False(AiLocalModelSupport.ShouldDowngradeStructuredOutput(400, LocalStructuredOutputMode.JsonSchema, "context length exceeded"));

            // With nothing remembered, StrictSchema is the starting mode.
            Assert.Equal(LocalStructuredOutputMode.StrictSchema, AiLocalModelSupport.GetOutputMode("http://localhost:11434/v1", "qwen3:8b"));
            AiLocalModelSupport.RememberOutputMode("http://localhost:11434/v1", "qwen3:8b", LocalStructuredOutputMode.JsonObject);
            // Reloading from disk shows that the remembered mode was saved, not just held in
            // memory.
            SettingsManager.Instance.Load();
            Assert.Equal(LocalStructuredOutputMode.JsonObject, AiLocalModelSupport.GetOutputMode("http://localhost:11434/v1", "qwen3:8b"));
            // The mode is kept per endpoint and model pair, so another model on the same endpoint
            // still starts at StrictSchema.
            Assert.Equal(LocalStructuredOutputMode.StrictSchema, AiLocalModelSupport.GetOutputMode("http://localhost:11434/v1", "llama3"));
        }

        [Fact]
        public void Pricing_KnowsListedModelsAndSnapshots_NotUnknownOnes()
        {
            // Surrounding spaces and a dated snapshot suffix still resolve to the listed model's
            // rates.
            Assert.True(AiCostEstimator.TryGetPricing(" gpt-4o-2024-08-06 ", AiProcessingMode.Batch, out double input, out double output));
            Assert.Equal((2.5, 10.0), (input, output));
            Assert.True(AiCostEstimator.TryGetPricing("claude-opus-5", AiProcessingMode.Priority, out input, out output));
            // An unlisted model returns false and zeroes both rates.
            Assert.False(AiCostEstimator.TryGetPricing("gpt-5-nano", AiProcessingMode.Standard, out input, out output));
            Assert.Equal((0.0, 0.0), (input, output));
        }

        [Fact]
        public void Orchestrator_KeepsLocalFindings_WhenThePublicEndpointIsRefused()
        {
            // The local provider points at a public address, which endpoint validation refuses.
            var settings = new AiReviewSettings { Provider = AiProvider.LocalOpenAiCompatible, LocalModel = "m", LocalEndpoint = "http://203.0.113.7:11434/v1" };
            var categories = AiReviewCategories.All.Where(c => c.DefaultEnabled).ToList();

            AiReviewResponse response = AiReviewOrchestrator.Run(settings, Deck, categories, "all slides", new DateTime(2026, 12, 13), CancellationToken.None, null);

            // The run still succeeds but is marked incomplete and carries the refusal message.
            Assert.True(response.Success);
            Assert.False(response.ReviewComplete);
            Assert.Contains("Public endpoints are blocked", response.ErrorMessage);
            // Deck's three math candidates and its three placeholder or error findings still reach
            // the response, each tagged with its local detection source.
            Assert.Equal(3, response.ConfirmedMetricConflicts);
            Assert.Equal(3, response.Findings.Count(f => f.DetectionSource == "local-tieout"));
            Assert.Equal(3, response.Findings.Count(f => f.DetectionSource == "local-check"));
        }
    }
}
