/*
 * Builds the two texts sent to the reviewer model: a constant system prompt that describes the
 * deck text layout, the reporting rules and the exact JSON reply shape, and per-run instructions
 * assembled line by line in a StringBuilder. The instructions carry the selected category ids, the
 * finding cap, the date used to judge actual versus estimated periods, and any deterministic
 * candidates with their ids. The model can echo a candidate's id back as candidate_id.
 * AiReviewParser reads that reply and marks a finding "both" when candidate_id is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Builds the reviewer's prompts: a fixed system prompt (identical on every run, so providers
    /// can cache it) and the per-run instructions that carry the categories, scope, finding cap,
    /// today's date and the deterministic candidates.
    /// </summary>
    public static class AiReviewPromptBuilder
    {
        /// <summary>
        /// Field names and the example object must stay in step with AiReviewParser, which reads
        /// slides, category, severity, confidence, candidate_id, issue, evidence and fix. The
        /// parser ignores detection_source and derives its own from candidate_id. It turns severity
        /// or confidence outside High/Medium/Low into "Medium".
        /// </summary>
        private const string SystemPrompt =
            "You are a meticulous reviewer of finance presentations (investment banking, private equity, corporate finance). " +
            "You receive the extracted text of a PowerPoint deck and instructions for this review. Each slide starts with a line " +
            "\"=== SLIDE n ===\"; tables appear as a \"TABLE\" line followed by rows of \"| cell | cell |\", charts as \"CHART\" and " +
            "\"CHART SERIES\" lines of category=value pairs, and text listed under RECURRING TEXT appears on the slides named there.\n" +
            "\n" +
            "Report only real, specific problems that a careful reader would want fixed before the deck is sent, and only in the " +
            "categories the instructions list. Do not report matters of taste. Quote the deck exactly in the evidence. Recompute " +
            "arithmetic yourself rather than trusting stated totals, allowing one unit of rounding in the last displayed digit. " +
            "If there are no problems, return an empty list.\n" +
            "\n" +
            "Reply with one JSON object and nothing else (no Markdown fence, no commentary), in exactly this shape:\n" +
            "{\"findings\":[{\"slides\":[3,7],\"category\":\"<category id>\",\"severity\":\"High|Medium|Low\"," +
            "\"confidence\":\"High|Medium|Low\",\"detection_source\":\"quantitative|narrative\",\"candidate_id\":\"\"," +
            "\"issue\":\"<what is wrong>\",\"evidence\":\"<exact quotes with their slides>\",\"fix\":\"<the concrete correction>\"}]}\n" +
            "Field rules:\n" +
            "- slides: the slide numbers (integers) where the problem appears; list every slide involved.\n" +
            "- category: one of the category ids given in the instructions, spelled exactly.\n" +
            "- severity: how likely the problem is to mislead a reader (High, Medium or Low).\n" +
            "- confidence: how sure you are that it is a real error (High, Medium or Low).\n" +
            "- detection_source: \"quantitative\" when found by checking numbers, \"narrative\" when found by reading the text.\n" +
            "- candidate_id: the id of a listed candidate when the finding confirms it, otherwise an empty string.\n" +
            "- issue, evidence, fix: plain sentences; every field is required.";

        /// <summary>The fixed reviewer system prompt, including the JSON reply format.</summary>
        public static string BuildSystemPrompt()
        {
            // The same constant is returned on every call, so anything that varies per run belongs
            // in BuildInstructions.
            return SystemPrompt;
        }

        /// <summary>
        /// The per-run instructions. Null categories or candidates count as none; a cap below one
        /// is treated as one.
        /// </summary>
        public static string BuildInstructions(List<AiReviewCategoryDef> categories, string scope, int maxFindings,
            DateTime today, IEnumerable<AiMetricConflict> candidates)
        {
            var sb = new StringBuilder();
            sb.AppendLine("REVIEW INSTRUCTIONS");
            sb.AppendLine("Scope: " + (string.IsNullOrWhiteSpace(scope) ? "the whole deck" : scope.Trim()) + ".");
            // Only the date part is printed. The invariant culture keeps the yyyy-MM-dd layout and
            // ASCII digits whatever the user's locale.
            sb.AppendLine("Today's date: " + today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                          ". Periods that have ended should carry an A (actual) suffix; current and future periods E (estimated) or P (projected).");
            sb.AppendLine();

            // Null entries and entries with blank ids are skipped because the model must echo an
            // id the parser can match; a list holding only such entries falls into the
            // no-categories branch.
            List<AiReviewCategoryDef> selected = (categories ?? new List<AiReviewCategoryDef>()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id)).ToList();
            if (selected.Count == 0)
            {
                // The parser turns the requested empty array into zero findings.
                sb.AppendLine("No categories are selected: reply with {\"findings\":[]}.");
            }
            else
            {
                sb.AppendLine("Check only these categories. Use the id before the colon as \"category\"; findings in any other category are discarded.");
                foreach (AiReviewCategoryDef category in selected)
                    sb.AppendLine("- " + category.Id + " (" + (category.DisplayName ?? category.Id) + "): " + (category.PromptDefinition ?? ""));
            }
            sb.AppendLine();
            // Math.Max clamps the cap, so 0 or -5 prints "at most 1"; the cap is only asked of the
            // model, and nothing here trims the reply.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Report at most {0} findings, the most important first. Combine repeats of one problem into one finding listing all its slides.",
                Math.Max(1, maxFindings)));

            // Null candidates and those with blank ids are dropped, since the model can confirm a
            // candidate only by quoting its id.
            List<AiMetricConflict> listed = (candidates ?? Enumerable.Empty<AiMetricConflict>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CandidateId)).ToList();
            // With no candidates left, the whole CANDIDATES block, including its blank line, is
            // left out.
            if (listed.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("CANDIDATES found by deterministic checks. Verify each against the deck. When one is a real problem, report it " +
                              "with its id as \"candidate_id\"; when the values are not meant to agree (different scope, period, case or unit), leave it out.");
                foreach (AiMetricConflict candidate in listed)
                {
                    // For a candidate with id "C1", disposition Possible and label "Revenue", the
                    // line reads "- C1 (possible) Revenue: " followed by Describe(); without a
                    // label it is "- C1 (possible) " and the description.
                    string label = string.IsNullOrWhiteSpace(candidate.Label) ? "" : " " + candidate.Label + ":";
                    // Every disposition other than Possible prints as "likely".
                    sb.AppendLine("- " + candidate.CandidateId.Trim() + " (" +
                                  (candidate.Disposition == AiMetricConflictDisposition.Possible ? "possible" : "likely") + ")" +
                                  label + " " + candidate.Describe());
                }
            }
            return sb.ToString();
        }
    }
}
