using System;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Represents a piece of metadata ("link") embedded in a slide shape that
    /// captures an Excel range and how it should be exported back into the deck.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class LinkDefinition
    {
        /// <summary>Unique identifier for this link.</summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>Full path of the source workbook.</summary>
        [JsonProperty("sourcePath")]
        public string SourcePath { get; set; }

        /// <summary>Name of the source worksheet.</summary>
        [JsonProperty("sourceSheet")]
        public string SourceSheet { get; set; }

        /// <summary>A1-style range reference (e.g. "B2:E20").</summary>
        [JsonProperty("sourceRange")]
        public string SourceRange { get; set; }

        /// <summary>Export format, e.g. "Image".</summary>
        [JsonProperty("exportFormat")]
        public string ExportFormat { get; set; }

        /// <summary>Last time this link was refreshed.</summary>
        [JsonProperty("lastRefresh")]
        public DateTime LastRefresh { get; set; }

        /// <summary>Whether the link is currently valid.</summary>
        [JsonProperty("isValid")]
        public bool IsValid { get; set; }

        /// <summary>Optional last-error message.</summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        public LinkDefinition()
        {
            // Every new link gets a fresh id; deserialising overwrites it with the stored "id"
            // when present.
            Id = Guid.NewGuid().ToString();
            ExportFormat = "Image";
            // MinValue means never refreshed.
            LastRefresh = DateTime.MinValue;
            IsValid = true;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Passing a null exportFormat overrides the "Image" default with null.
        /// </summary>
        public LinkDefinition(string sourcePath, string sourceSheet, string sourceRange, string exportFormat)
            : this()
        {
            SourcePath = sourcePath;
            SourceSheet = sourceSheet;
            SourceRange = sourceRange;
            ExportFormat = exportFormat;
        }

        public string ToJson()
        {
            // Only members marked JsonProperty are written, because the class opts in.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static LinkDefinition FromJson(string json)
        {
            try
            {
                // Any parse failure gives null, and so does a null, empty or "null" JSON text, so
                // callers must check for null.
                return JsonConvert.DeserializeObject<LinkDefinition>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
