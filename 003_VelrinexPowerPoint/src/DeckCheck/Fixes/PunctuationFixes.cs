/*
 * Three fix providers, each offering a single fix action for one rule. When invoked with the live
 * presentation, an action reads the exact character range the finding flagged through
 * FixHelpers.ReadCharRange, rewrites that substring with a regular expression, and writes it back
 * with FixHelpers.ReplaceCharRange. The action captures the finding it was built for. It does
 * nothing if its argument is not a Presentation or the range reads back null or empty.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.Models;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.DeckCheck.Fixes
{
    public sealed class DoubleSpacesFix : IFixProvider
    {
        public string RuleId { get { return "punctuation.spacing_incorrect"; } }
        public IEnumerable<FixAction> GetFixes(DeckCheckResult result)
        {
            yield return new FixAction
            {
                Label = "Collapse to single space",
                Description = "Replace runs of 2+ spaces with one space.",
                Action = obj =>
                {
                    PowerPointApp.Presentation pres = obj as PowerPointApp.Presentation;
                    if (pres == null) return;
                    string current = FixHelpers.ReadCharRange(pres, result);
                    if (string.IsNullOrEmpty(current)) return;
                    // Only literal spaces are collapsed, not tabs, so "a   b" becomes "a b".
                    string fixedText = Regex.Replace(current, @" {2,}", " ");
                    FixHelpers.ReplaceCharRange(pres, result, fixedText);
                }
            };
        }
    }

    public sealed class RepeatedWordsFix : IFixProvider
    {
        public string RuleId { get { return "content.repeated_words"; } }
        public IEnumerable<FixAction> GetFixes(DeckCheckResult result)
        {
            yield return new FixAction
            {
                Label = "Remove duplicate word",
                Description = "Delete the second occurrence of the repeated word.",
                Action = obj =>
                {
                    PowerPointApp.Presentation pres = obj as PowerPointApp.Presentation;
                    if (pres == null) return;
                    string current = FixHelpers.ReadCharRange(pres, result);
                    if (string.IsNullOrEmpty(current)) return;
                    // One pass removes the second word of each matched pair and keeps the first
                    // word's casing. "the The cat" becomes "the cat", but "a a a" becomes "a a"
                    // because matching resumes after the first pair.
                    string fixedText = Regex.Replace(current,
                        @"\b(\w+)\s+\1\b", "$1",
                        RegexOptions.IgnoreCase);
                    FixHelpers.ReplaceCharRange(pres, result, fixedText);
                }
            };
        }
    }

    public sealed class SentenceSpacingFix : IFixProvider
    {
        public string RuleId { get { return "punctuation.sentence_spacing"; } }
        public IEnumerable<FixAction> GetFixes(DeckCheckResult result)
        {
            yield return new FixAction
            {
                Label = "Apply configured sentence spacing",
                Description = "Normalize spaces after '.', '!', '?' to the style set in settings.",
                Action = obj =>
                {
                    PowerPointApp.Presentation pres = obj as PowerPointApp.Presentation;
                    if (pres == null) return;
                    // Settings are read when the fix runs rather than when the check ran, so a
                    // style changed in between takes effect.
                    var cfg = DeckCheckConfig.Load();
                    string style = cfg.GetParamString("punctuation.sentence_spacing", "style", "one_space");
                    string current = FixHelpers.ReadCharRange(pres, result);
                    if (string.IsNullOrEmpty(current)) return;
                    // Any style other than "one_space" takes the two-space branch. "End.  Next"
                    // becomes "End. Next" in the first branch, and "End. Next" becomes "End.
                    // Next" in the second.
                    string fixedText = style == "one_space"
                        ? Regex.Replace(current, @"([.!?]) {2,}(\S)", "$1 $2")
                        : Regex.Replace(current, @"([.!?]) (\S)", "$1  $2");
                    FixHelpers.ReplaceCharRange(pres, result, fixedText);
                }
            };
        }
    }
}
