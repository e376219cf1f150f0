/*
 * Keeps a set of named text and shape formatting styles, stores them as indented JSON in
 * styles.json under a Velrinex folder in the user's application-data folder, and applies them to
 * PowerPoint shape ranges. The constructor loads the file and falls back to four default styles
 * when it is missing, empty or unreadable. DefineStyle, DeleteStyle and ImportStyles each rewrite
 * the whole file after changing the set, while ExportStyles writes the same JSON to a chosen path.
 * Style names are matched case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.Services
{
    public class StyleService
    {
        /// <summary>
        /// The case-insensitive comparer must be reapplied wherever the dictionary is rebuilt,
        /// since a deserialized dictionary uses the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, PowerPointStyle> _styles = new Dictionary<string, PowerPointStyle>(StringComparer.OrdinalIgnoreCase);
        private readonly string _styleSettingsPath;

        public StyleService()
        {
            _styleSettingsPath = GetStyleSettingsPath();
            LoadStyles();
        }

        public void DefineStyle(string styleName, PowerPointStyle styleDefinition)
        {
            if (string.IsNullOrEmpty(styleName))
                throw new ArgumentException("Style name cannot be empty");
            if (styleDefinition == null)
                throw new ArgumentNullException(nameof(styleDefinition));

            try
            {
                // Overwrites any style whose name differs only in case, and the stored key keeps
                // its original casing.
                _styles[styleName] = styleDefinition;
                // SaveStyles swallows its own failures, so a style can be defined in memory
                // without reaching disk.
                SaveStyles();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error defining style", ex);
            }
        }

        public void ApplyStyle(ShapeRange shapeRange, string styleName)
        {
            // A null or empty range is ignored. An unknown name throws KeyNotFoundException
            // outside the try, so it isn't wrapped, and a null name makes ContainsKey throw
            // ArgumentNullException.
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            if (!_styles.ContainsKey(styleName))
                throw new KeyNotFoundException($"Style '{styleName}' not found");

            try
            {
                PowerPointStyle style = _styles[styleName];

                // Shape ranges are 1-based, and each shape wrapper is released right after
                // styling.
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    Shape shape = shapeRange[i];
                    try
                    {
                        ApplyStyleToShape(shape, style);
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error applying style", ex);
            }
        }

        public Dictionary<string, PowerPointStyle> GetAllStyles()
        {
            // Adding or removing keys in the returned copy doesn't affect the service, but the
            // PowerPointStyle objects are shared, so editing them changes the stored styles.
            return new Dictionary<string, PowerPointStyle>(_styles, StringComparer.OrdinalIgnoreCase);
        }

        public void DeleteStyle(string styleName)
        {
            if (string.IsNullOrEmpty(styleName))
                throw new ArgumentException("Style name cannot be empty");

            try
            {
                // A name that isn't present does nothing and skips the save.
                if (_styles.ContainsKey(styleName))
                {
                    _styles.Remove(styleName);
                    SaveStyles();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error deleting style", ex);
            }
        }

        public void ImportStyles(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("Style file not found", filePath);

            try
            {
                string jsonContent = File.ReadAllText(filePath);
                // Imported styles are merged: a name already present is replaced and the rest are
                // kept. Existing Title and Heading plus an import of title and Quote leaves Title
                // (with the imported definition), Heading and Quote. A file holding only null
                // changes nothing.
                var importedStyles = JsonConvert.DeserializeObject<Dictionary<string, PowerPointStyle>>(jsonContent);
                if (importedStyles != null)
                {
                    foreach (var kvp in importedStyles)
                    {
                        _styles[kvp.Key] = kvp.Value;
                    }
                    SaveStyles();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error importing styles", ex);
            }
        }

        public void ExportStyles(string filePath)
        {
            try
            {
                // Writes the in-memory set in the same shape as styles.json, so ImportStyles can
                // read the file back.
                string jsonContent = JsonConvert.SerializeObject(_styles, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error exporting styles", ex);
            }
        }

        private void ApplyStyleToShape(Shape shape, PowerPointStyle style)
        {
            // Shapes without a text frame are skipped entirely, including their fill and border
            // settings.
            if (shape == null || shape.TextFrame?.TextRange == null)
                return;

            try
            {
                TextRange textRange = shape.TextFrame.TextRange;

                // Apply font properties
                if (!string.IsNullOrEmpty(style.FontName))
                    textRange.Font.Name = style.FontName;

                // A FontSize of zero or less leaves the size alone; since the constructor sets 12,
                // a style read from JSON without FontSize still applies 12 pt.
                if (style.FontSize > 0)
                    textRange.Font.Size = style.FontSize;

                if (style.Bold.HasValue)
                    textRange.Font.Bold = style.Bold.Value ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;

                if (style.Italic.HasValue)
                    textRange.Font.Italic = style.Italic.Value ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;

                // RGB integers use Office's layout, with red in the lowest byte.
                if (style.FontColorRGB.HasValue)
                    textRange.Font.Color.RGB = style.FontColorRGB.Value;

                // Apply shape properties
                if (style.FillColorRGB.HasValue && shape.Fill != null)
                {
                    // Solid() first turns any other fill type into a solid fill so the colour
                    // shows.
                    shape.Fill.Solid();
                    shape.Fill.ForeColor.RGB = style.FillColorRGB.Value;
                }

                if (style.BorderColorRGB.HasValue && shape.Line != null)
                    shape.Line.ForeColor.RGB = style.BorderColorRGB.Value;

                // A BorderWidth of zero or less keeps the existing line weight.
                if (style.BorderWidth > 0 && shape.Line != null)
                    shape.Line.Weight = style.BorderWidth;
            }
            catch (Exception)
            {
                // Continue with next shape if one fails
            }
        }

        private void SaveStyles()
        {
            try
            {
                string directory = Path.GetDirectoryName(_styleSettingsPath);
                // Creates the Velrinex folder on the first save.
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                string jsonContent = JsonConvert.SerializeObject(_styles, Formatting.Indented);
                File.WriteAllText(_styleSettingsPath, jsonContent);
            }
            catch (Exception)
            {
                // Silently fail if unable to save
            }
        }

        private void LoadStyles()
        {
            try
            {
                // A missing file leaves the empty dictionary from the field initializer, which
                // leads to the defaults below.
                if (File.Exists(_styleSettingsPath))
                {
                    string jsonContent = File.ReadAllText(_styleSettingsPath);
                    var loadedStyles = JsonConvert.DeserializeObject<Dictionary<string, PowerPointStyle>>(jsonContent);
                    _styles = loadedStyles != null
                        ? new Dictionary<string, PowerPointStyle>(loadedStyles, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, PowerPointStyle>(StringComparer.OrdinalIgnoreCase);
                }

                if (_styles.Count == 0)
                {
                    CreateDefaultStyles();
                }
            }
            catch (Exception)
            {
                _styles = new Dictionary<string, PowerPointStyle>(StringComparer.OrdinalIgnoreCase);
                // Any read or parse error discards everything and recreates the defaults; because
                // CreateDefaultStyles saves, an unreadable styles.json is overwritten.
                CreateDefaultStyles();
            }
        }

        private void CreateDefaultStyles()
        {
            // Subtitle sets Italic but leaves Bold null, so applying it keeps a shape's existing
            // bold; the other three set Bold explicitly.
            _styles["Title"] = new PowerPointStyle
            {
                FontName = "Calibri",
                FontSize = 54,
                Bold = true,
                FontColorRGB = 0x000000
            };

            _styles["Heading"] = new PowerPointStyle
            {
                FontName = "Calibri",
                FontSize = 32,
                Bold = true,
                FontColorRGB = 0x366092
            };

            _styles["Body Text"] = new PowerPointStyle
            {
                FontName = "Calibri",
                FontSize = 18,
                Bold = false,
                FontColorRGB = 0x000000
            };

            _styles["Subtitle"] = new PowerPointStyle
            {
                FontName = "Calibri",
                FontSize = 24,
                Italic = true,
                FontColorRGB = 0x666666
            };

            SaveStyles();
        }

        private string GetStyleSettingsPath()
        {
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velrinex"),
                "styles.json"
            );
        }
    }

    /// <summary>
    /// OptIn serializes only members marked with JsonProperty.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PowerPointStyle
    {
        /// <summary>
        /// When applied, empty strings, null nullables and sizes of zero or less mean "leave
        /// unchanged" for that property.
        /// </summary>
        [JsonProperty]
        public string FontName { get; set; }

        [JsonProperty]
        public float FontSize { get; set; }

        [JsonProperty]
        public bool? Bold { get; set; }

        [JsonProperty]
        public bool? Italic { get; set; }

        [JsonProperty]
        public int? FontColorRGB { get; set; }

        [JsonProperty]
        public int? FillColorRGB { get; set; }

        [JsonProperty]
        public int? BorderColorRGB { get; set; }

        [JsonProperty]
        public float BorderWidth { get; set; }

        [JsonProperty]
        public string Description { get; set; }

        public PowerPointStyle()
        {
            // Because of this default, a style that never sets FontSize still forces 12 pt text
            // when applied.
            FontSize = 12;
            BorderWidth = 0;
        }
    }
}
