using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Reads the reviewer's reply, {"findings":[{slides, category, severity, confidence,
    /// detection_source, candidate_id, issue, evidence, fix}]}, into findings. Replies from
    /// prompt-only models may be fenced, wrapped in prose, a bare array or cut off mid-object;
    /// every complete finding object that can be found is kept.
    /// </summary>
    public static class AiReviewParser
    {
        private static readonly Regex FenceRegex = new Regex(@"```[a-zA-Z]*[ \t]*\r?\n?|```", RegexOptions.Compiled);
        private static readonly Regex IntegerRegex = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// Parses the model text. Never returns null: unreadable text gives an empty list.
        /// Findings whose category is not in <see cref="AiReviewCategories"/> or that have no
        /// issue text are dropped.
        /// </summary>
        public static List<AiReviewFinding> ParseFindings(string modelText)
        {
            var findings = new List<AiReviewFinding>();
            if (string.IsNullOrWhiteSpace(modelText)) return findings;
            string text = FenceRegex.Replace(modelText, "");

            foreach (JObject item in FindItems(text))
            {
                AiReviewFinding finding = ToFinding(item);
                if (finding != null) findings.Add(finding);
            }
            return findings;
        }

        /// <summary>
        /// The finding objects of the reply: the "findings" array of the whole text when it parses,
        /// else of the largest balanced object that holds one, else every balanced object that
        /// looks like a finding (a reply truncated inside the array).
        /// </summary>
        private static IEnumerable<JObject> FindItems(string text)
        {
            JToken whole = TryParse(text.Trim());
            if (whole is JArray bare) return bare.OfType<JObject>();
            if (whole is JObject root && root["findings"] is JArray array) return array.OfType<JObject>();

            List<JObject> objects = AiMetricInventory.SplitBalancedObjects(text)
                .Select(TryParse).OfType<JObject>().ToList();
            // Nested objects close first, so the wrapper is the last one holding a findings array.
            JObject wrapper = objects.LastOrDefault(o => o["findings"] is JArray);
            if (wrapper != null) return ((JArray)wrapper["findings"]).OfType<JObject>();
            return objects.Where(o => o["issue"] != null || o["category"] != null);
        }

        private static JToken TryParse(string json)
        {
            try { return JToken.Parse(json); }
            catch (Exception) { return null; }
        }

        private static AiReviewFinding ToFinding(JObject item)
        {
            AiReviewCategoryDef category = FindCategory(Text(item, "category"));
            string issue = Text(item, "issue");
            if (category == null || issue.Length == 0) return null;

            string confidence = Level(Text(item, "confidence")) ?? "Medium";
            string candidateId = Text(item, "candidate_id");
            return new AiReviewFinding
            {
                Category = category.Id,
                Severity = Level(Text(item, "severity")) ?? "Medium",
                Confidence = confidence,
                Disposition = confidence == "High" ? AiFindingDisposition.Confirmed
                    : confidence == "Medium" || confidence == "Low" ? AiFindingDisposition.Possible
                    : AiFindingDisposition.Other,
                CandidateId = candidateId.Length > 0 ? candidateId : null,
                DetectionSource = candidateId.Length > 0 ? "both" : "model",
                Issue = issue,
                Evidence = Text(item, "evidence"),
                Fix = Text(item, "fix"),
                Slides = Slides(item["slides"] ?? item["slide"])
            };
        }

        /// <summary>Matches the category by ID, or by display name, ignoring case.</summary>
        private static AiReviewCategoryDef FindCategory(string value)
        {
            return AiReviewCategories.Find(value) ??
                   AiReviewCategories.All.FirstOrDefault(c => string.Equals(c.DisplayName, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"high"/"HIGH" become "High"; anything else is null.</summary>
        private static string Level(string value)
        {
            foreach (string level in new[] { "High", "Medium", "Low" })
                if (string.Equals(level, value, StringComparison.OrdinalIgnoreCase)) return level;
            return null;
        }

        /// <summary>
        /// Slide numbers from an integer array, a single number or text such as "3, 7"; distinct,
        /// positive and sorted.
        /// </summary>
        private static List<int> Slides(JToken token)
        {
            var slides = new List<int>();
            IEnumerable<JToken> parts = token is JArray array ? array : token != null ? new[] { token } : Enumerable.Empty<JToken>();
            foreach (JToken part in parts)
            {
                if (part.Type == JTokenType.Integer || part.Type == JTokenType.Float) slides.Add((int)part.Value<double>());
                else if (part.Type == JTokenType.String)
                    foreach (Match m in IntegerRegex.Matches(part.Value<string>()))
                        if (int.TryParse(m.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) slides.Add(n);
            }
            return slides.Where(s => s > 0).Distinct().OrderBy(s => s).ToList();
        }

        private static string Text(JObject item, string name)
        {
            JToken token = item[name];
            if (token == null || token.Type == JTokenType.Null) return "";
            return (token.Type == JTokenType.String ? token.Value<string>() : token.ToString()).Trim();
        }
    }
}
