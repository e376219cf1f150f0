/*
 * Runs an AI deck review in one provider request and merges it with deterministic local checks.
 * Run turns null inputs into safe defaults and hands off to RunCore, which first reconciles metric
 * mentions locally (when cross-check is enabled and the numeric category is selected) and adds
 * arithmetic candidates, then passes those candidates to the model through RunConsolidatedReview.
 * Afterwards, model findings that cite a local candidate id are marked confirmed, and the
 * native-content checks plus uncited local conflicts are appended. The metric counters and
 * coverage text are then filled in, and the list is de-duplicated by FindingKey and sorted by
 * disposition, confidence, severity and first slide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Velrinex.Core.AI
{
    public static class AiReviewOrchestrator
    {
        /// <summary>
        /// Category id that enables cross-slide number reconciliation; it is also the Category of
        /// every finding built by ToFinding and one of the two ids that enable the arithmetic scan.
        /// </summary>
        private const string NumericCategoryId = "NumericConsistency";

        /// <summary>
        /// True only when settings exist, CrossCheckNumbers is set and some category has the
        /// numeric id, compared case-insensitively; null category entries are skipped rather than
        /// dereferenced.
        /// </summary>
        public static bool ShouldCrossCheck(AiReviewSettings settings, List<AiReviewCategoryDef> categories)
        {
            if (settings == null || !settings.CrossCheckNumbers || categories == null) return false;
            return categories.Any(c => c != null && string.Equals(c.Id, NumericCategoryId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Overload without metric mentions: it passes null, which the main overload turns into an
        /// empty list, so local reconciliation sees no mentions.
        /// </summary>
        public static AiReviewResponse Run(AiReviewSettings settings, string deckContent,
            List<AiReviewCategoryDef> categories, string scopeDescription, DateTime today,
            CancellationToken cancellationToken, Action<string> statusCallback)
        {
            return Run(settings, deckContent, null, categories, scopeDescription, today, cancellationToken, statusCallback);
        }

        /// <summary>
        /// A null settings object yields a failed, incomplete response instead of an exception;
        /// null mentions or categories become empty lists so RunCore can enumerate them without
        /// checks.
        /// </summary>
        public static AiReviewResponse Run(AiReviewSettings settings, string deckContent,
            List<AiMetricMention> metricMentions, List<AiReviewCategoryDef> categories,
            string scopeDescription, DateTime today, CancellationToken cancellationToken,
            Action<string> statusCallback)
        {
            if (settings == null)
                return new AiReviewResponse { Success = false, ReviewComplete = false, ErrorMessage = "AI review settings are missing." };
            return RunCore(settings, deckContent, metricMentions ?? new List<AiMetricMention>(), categories ?? new List<AiReviewCategoryDef>(), scopeDescription, today, cancellationToken, statusCallback);
        }

        /// <summary>
        /// Order matters here: local reconciliation and math candidates must exist before the model
        /// call because they feed its instructions, and post-processing matches the model's
        /// CandidateId values back against the same deterministic object.
        /// </summary>
        private static AiReviewResponse RunCore(AiReviewSettings settings, string deckContent,
            List<AiMetricMention> metricMentions, List<AiReviewCategoryDef> categories,
            string scopeDescription, DateTime today, CancellationToken cancellationToken,
            Action<string> statusCallback)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool checkNumbers = ShouldCrossCheck(settings, categories);
            // When cross-check is off, an empty reconciliation is used so the later counts, loops
            // and coverage read zeros.
            AiMetricReconciliation deterministic = checkNumbers
                ? AiMetricInventory.ReconcileLocal(metricMentions)
                : new AiMetricReconciliation();

            // The arithmetic scan runs for either the numeric or the MathAccuracy category,
            // regardless of CrossCheckNumbers, and each candidate it returns is marked Confirmed
            // and added to the Confirmed list.
            bool runMath = ShouldRunMath(categories);
            if (runMath)
            {
                foreach (AiMetricConflict candidate in AiDeterministicMath.FindCandidates(deckContent))
                {
                    candidate.Disposition = AiMetricConflictDisposition.Confirmed;
                    deterministic.Confirmed.Add(candidate);
                }
            }

            // Cancellation is checked only here, before the provider call; a cancelled run returns
            // no findings but still reports the model, elapsed time and coverage of the local
            // work.
            if (cancellationToken.IsCancellationRequested)
            {
                sw.Stop();
                return new AiReviewResponse
                {
                    Success = false,
                    ReviewComplete = false,
                    ErrorMessage = "The review was cancelled.",
                    Usage = new AiUsage(),
                    ModelUsed = settings.ActiveModel,
                    DurationSeconds = sw.Elapsed.TotalSeconds,
                    CrossCheckStatus = checkNumbers ? BuildCoverage(deterministic, 0) : "cross-check off (Numbers consistent across slides is unchecked)",
                    PhaseDiagnostics = new List<string>()
                };
            }

            // Candidates reach the prompt only when cross-check is on; the model's findings are
            // later matched to them by CandidateId.
            AiReviewResponse response = RunConsolidatedReview(settings, deckContent, categories, scopeDescription, today,
                checkNumbers ? deterministic.All : Enumerable.Empty<AiMetricConflict>(), cancellationToken, statusCallback);
            sw.Stop();

            // A null provider result becomes a failed response so the normalization below can
            // proceed.
            if (response == null)
            {
                response = new AiReviewResponse
                {
                    Success = false,
                    ReviewComplete = false,
                    ErrorMessage = "The review returned no response."
                };
            }

            // Null collections are replaced so the following LINQ queries and AddRange calls never
            // see null.
            if (response.Usage == null) response.Usage = new AiUsage();
            if (response.Findings == null) response.Findings = new List<AiReviewFinding>();
            if (response.Claims == null) response.Claims = new List<AiMetricMention>();
            if (response.PhaseDiagnostics == null) response.PhaseDiagnostics = new List<string>();

            // Ids cited by the model, trimmed and compared case-insensitively; they are used both
            // to count possible conflicts as confirmed and to skip local duplicates of cited
            // candidates.
            var modelCandidateIds = new HashSet<string>(
                response.Findings.Where(f => f != null && !string.IsNullOrWhiteSpace(f.CandidateId))
                    .Select(f => f.CandidateId.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Local candidates indexed by id; when ids repeat, the first one wins, so ToDictionary
            // does not throw on duplicate keys.
            var candidateById = deterministic.All
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CandidateId))
                .GroupBy(c => c.CandidateId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // A model finding that cites a known local candidate is set to Confirmed, because the
            // local tie-out found the same issue.
            foreach (AiReviewFinding finding in response.Findings.Where(f => f != null))
            {
                AiMetricConflict partner;
                if (!string.IsNullOrWhiteSpace(finding.CandidateId) &&
                    candidateById.TryGetValue(finding.CandidateId.Trim(), out partner))
                {
                    finding.Disposition = AiFindingDisposition.Confirmed;
                }
            }

            // Possible local conflicts that the model also cited count as confirmed in the totals;
            // for example, 3 possible with 1 cited gives confirmedPossible 1.
            int confirmedPossible = deterministic.Possible.Count(c =>
                !string.IsNullOrWhiteSpace(c.CandidateId) && modelCandidateIds.Contains(c.CandidateId));
            // Native-content checks run even when the model call failed; RunLocalChecks turns any
            // exception into an empty list.
            List<AiReviewFinding> localFindings = RunLocalChecks(deckContent);
            // Local conflicts the model already cited are skipped so the same issue is not
            // reported twice, and the rest become findings through ToFinding.
            foreach (AiMetricConflict conflict in deterministic.All)
            {
                if (conflict == null) continue;
                if (!string.IsNullOrWhiteSpace(conflict.CandidateId) && modelCandidateIds.Contains(conflict.CandidateId))
                    continue;
                localFindings.Add(ToFinding(conflict));
            }
            // When local findings exist, a failed model response is recast as successful but
            // incomplete, with the model's error text kept in the new message; with no local
            // findings, the failure stands as returned.
            if (localFindings.Count > 0)
            {
                response.Findings.AddRange(localFindings);
                if (!response.Success)
                {
                    string modelError = response.ErrorMessage;
                    response.Success = true;
                    response.ReviewComplete = false;
                    response.ErrorMessage = "The model review did not complete" +
                        (string.IsNullOrWhiteSpace(modelError) ? "." : " (" + modelError + ").") +
                        " Deterministic native-content checks still ran.";
                }
            }

            response.MetricMentionsScanned = deterministic.MentionsScanned;
            response.ComparableMetricGroups = deterministic.ComparableGroups;
            // Example: 2 confirmed and 3 possible, 1 of them cited, gives ConfirmedMetricConflicts
            // 3, PossibleMetricConflicts 2 and CandidateConflicts 5; Math.Max keeps the possible
            // count from going negative.
            response.ConfirmedMetricConflicts = deterministic.Confirmed.Count + confirmedPossible;
            response.PossibleMetricConflicts = Math.Max(0, deterministic.Possible.Count - confirmedPossible);
            response.CandidateConflicts = response.ConfirmedMetricConflicts + response.PossibleMetricConflicts;
            response.CrossCheckStatus = checkNumbers
                ? BuildCoverage(deterministic, confirmedPossible)
                : "cross-check off (Numbers consistent across slides is unchecked)";
            response.DurationSeconds = sw.Elapsed.TotalSeconds;

            // With cross-check on but no mentions extracted, the review is marked incomplete so a
            // zero conflict count is not read as every number tying out.
            if (checkNumbers && deterministic.MentionsScanned == 0)
            {
                response.ReviewComplete = false;
                response.PhaseDiagnostics.Add("No comparable native financial metric references were extracted; do not treat the numeric tie-out as complete.");
            }

            // Only the first finding per FindingKey is kept, which favours model findings over the
            // local ones appended after them. The result is ordered Confirmed, then Possible, then
            // other dispositions, then by ascending ConfidenceRank and SeverityRank, with findings
            // that have no slides placed last.
            response.Findings = response.Findings
                .Where(f => f != null)
                .GroupBy(FindingKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => DispositionRank(f.Disposition))
                .ThenBy(f => f.ConfidenceRank)
                .ThenBy(f => f.SeverityRank)
                .ThenBy(f => f.Slides != null && f.Slides.Count > 0 ? f.Slides[0] : int.MaxValue)
                .ToList();

            return response;
        }

        /// <summary>
        /// Builds the instructions from categories, scope, MaxFindings, the date and candidates,
        /// then makes a single provider call; the opening status message goes through Notify so a
        /// throwing callback cannot stop the run.
        /// </summary>
        private static AiReviewResponse RunConsolidatedReview(AiReviewSettings settings, string deckContent,
            List<AiReviewCategoryDef> categories, string scope, DateTime today,
            IEnumerable<AiMetricConflict> candidates, CancellationToken cancellationToken, Action<string> statusCallback)
        {
            Notify(statusCallback, "Reviewing the selected slides in one request...");
            string instructions = AiReviewPromptBuilder.BuildInstructions(categories, scope, settings.MaxFindings, today, candidates);
            return AiProviderClient.RunReview(settings, AiReviewPromptBuilder.BuildSystemPrompt(), deckContent,
                instructions, cancellationToken, statusCallback);
        }

        private static bool ShouldRunMath(List<AiReviewCategoryDef> categories)
        {
            return categories.Any(c => c != null && (
                string.Equals(c.Id, NumericCategoryId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Id, "MathAccuracy", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Possible conflicts get Medium severity and confidence and wording that asks to check
        /// metric dimensions, while any other disposition becomes a Confirmed finding rated High. A
        /// blank label falls back to generic text, and a null CandidateId becomes empty, so
        /// FindingKey keys on content instead.
        /// </summary>
        private static AiReviewFinding ToFinding(AiMetricConflict conflict)
        {
            bool possible = conflict.Disposition == AiMetricConflictDisposition.Possible;
            string label = string.IsNullOrWhiteSpace(conflict.Label) ? "a financial metric" : conflict.Label;
            return new AiReviewFinding
            {
                Slides = conflict.Slides,
                Category = NumericCategoryId,
                Severity = possible ? "Medium" : "High",
                Confidence = possible ? "Medium" : "High",
                Disposition = possible ? AiFindingDisposition.Possible : AiFindingDisposition.Confirmed,
                DetectionSource = "local-tieout",
                CandidateId = conflict.CandidateId ?? "",
                Issue = possible
                    ? "Possible cross-slide inconsistency for " + label + "; one occurrence is missing scenario, period, scope, or unit context."
                    : "The deck states inconsistent values for " + label + ".",
                Evidence = conflict.Describe(),
                Fix = possible
                    ? "Confirm that both references describe the same metric dimensions, then reconcile the values if they should tie."
                    : "Confirm the correct value and reconcile every cited occurrence."
            };
        }

        /// <summary>
        /// Applies the same shift from possible to confirmed as the response counters, so the text
        /// agrees with them; for example, 10 mentions, 4 groups, 1 confirmed and 2 possible with 1
        /// cited gives "scanned 10 metric reference(s); 4 comparable group(s); 2 confirmed; 1
        /// possible".
        /// </summary>
        private static string BuildCoverage(AiMetricReconciliation reconciliation, int confirmedPossible)
        {
            int confirmed = reconciliation.Confirmed.Count + confirmedPossible;
            int possible = Math.Max(0, reconciliation.Possible.Count - confirmedPossible);
            return "scanned " + reconciliation.MentionsScanned + " metric reference(s); " +
                   reconciliation.ComparableGroups + " comparable group(s); " +
                   confirmed + " confirmed; " + possible + " possible";
        }

        /// <summary>
        /// Any failure in the native-content checks yields no findings instead of failing the whole
        /// review.
        /// </summary>
        private static List<AiReviewFinding> RunLocalChecks(string deckContent)
        {
            try
            {
                return AiDeterministicChecks.Run(deckContent);
            }
            catch (Exception)
            {
                return new List<AiReviewFinding>();
            }
        }

        /// <summary>
        /// Findings tied to a candidate are de-duplicated by the trimmed id alone; all others use
        /// category, issue, evidence and slide text together, which the caller compares
        /// case-insensitively.
        /// </summary>
        private static string FindingKey(AiReviewFinding finding)
        {
            if (!string.IsNullOrWhiteSpace(finding.CandidateId))
                return "candidate|" + finding.CandidateId.Trim();
            return string.Join("|", new[]
            {
                finding.Category ?? "",
                finding.Issue ?? "",
                finding.Evidence ?? "",
                finding.SlidesDisplay ?? ""
            });
        }

        /// <summary>
        /// Sort key: Confirmed is 0, Possible is 1 and any other disposition is 2.
        /// </summary>
        private static int DispositionRank(AiFindingDisposition disposition)
        {
            if (disposition == AiFindingDisposition.Confirmed) return 0;
            if (disposition == AiFindingDisposition.Possible) return 1;
            return 2;
        }

        /// <summary>
        /// Exceptions thrown by the caller's callback are swallowed so status reporting cannot
        /// break the review.
        /// </summary>
        private static void Notify(Action<string> callback, string message)
        {
            if (callback == null) return;
            try { callback(message); } catch (Exception) { }
        }
    }

}
