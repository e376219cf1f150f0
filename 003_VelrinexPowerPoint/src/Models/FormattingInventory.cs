using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Represents a comprehensive inventory of formatting used in a deck
    /// </summary>
    public class FormattingInventory
    {
        /// <summary>
        /// Dictionary of fonts used and their usage count
        /// </summary>
        public Dictionary<string, int> FontsUsed { get; set; }
        
        /// <summary>
        /// Dictionary of font sizes used and their usage count
        /// </summary>
        public Dictionary<int, int> FontSizesUsed { get; set; }
        
        /// <summary>
        /// Dictionary of fill colors used and their usage count
        /// </summary>
        public Dictionary<string, int> FillColorsUsed { get; set; }
        
        /// <summary>
        /// Dictionary of border colors used and their usage count
        /// </summary>
        public Dictionary<string, int> BorderColorsUsed { get; set; }
        
        /// <summary>
        /// Dictionary of border weights used and their usage count
        /// </summary>
        public Dictionary<float, int> BorderWeightsUsed { get; set; }
        
        /// <summary>
        /// Dictionary of paragraph styles used and their usage count
        /// </summary>
        public Dictionary<string, int> ParagraphStylesUsed { get; set; }

        /// <summary>
        /// Initialize a new FormattingInventory
        /// </summary>
        public FormattingInventory()
        {
            // Font, colour and style names are counted case-insensitively, so "Arial" and "ARIAL"
            // share one count; sizes and weights use exact value keys.
            FontsUsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            FontSizesUsed = new Dictionary<int, int>();
            FillColorsUsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            BorderColorsUsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            BorderWeightsUsed = new Dictionary<float, int>();
            ParagraphStylesUsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Add a font to the inventory
        /// </summary>
        /// <param name="fontName">Font name to add</param>
        /// <param name="slideNumber">Slide number where font was found</param>
        public void AddFont(string fontName, int slideNumber)
        {
            // Null or empty names are ignored rather than counted as a blank key.
            if (string.IsNullOrEmpty(fontName)) return;
            
            // slideNumber is accepted but not stored; only totals per value are kept.
            if (!FontsUsed.ContainsKey(fontName))
                FontsUsed[fontName] = 0;
            FontsUsed[fontName]++;
        }

        /// <summary>
        /// Add a font size to the inventory
        /// </summary>
        /// <param name="fontSize">Font size to add</param>
        /// <param name="slideNumber">Slide number where font size was found</param>
        public void AddFontSize(int fontSize, int slideNumber)
        {
            // Zero and negative sizes are skipped; sizes are whole numbers, so fractional point
            // sizes must be rounded by the caller.
            if (fontSize <= 0) return;
            
            if (!FontSizesUsed.ContainsKey(fontSize))
                FontSizesUsed[fontSize] = 0;
            FontSizesUsed[fontSize]++;
        }

        /// <summary>
        /// Add a fill color to the inventory
        /// </summary>
        /// <param name="colorHex">Color in hex format</param>
        /// <param name="slideNumber">Slide number where color was found</param>
        public void AddFillColor(string colorHex, int slideNumber)
        {
            if (string.IsNullOrEmpty(colorHex)) return;
            
            if (!FillColorsUsed.ContainsKey(colorHex))
                FillColorsUsed[colorHex] = 0;
            FillColorsUsed[colorHex]++;
        }

        /// <summary>
        /// Add a border color to the inventory
        /// </summary>
        /// <param name="colorHex">Color in hex format</param>
        public void AddBorderColor(string colorHex)
        {
            if (string.IsNullOrEmpty(colorHex)) return;
            
            if (!BorderColorsUsed.ContainsKey(colorHex))
                BorderColorsUsed[colorHex] = 0;
            BorderColorsUsed[colorHex]++;
        }

        /// <summary>
        /// Add a border weight to the inventory
        /// </summary>
        /// <param name="weight">Border weight to add</param>
        public void AddBorderWeight(float weight)
        {
            // Unlike sizes, a weight of zero is counted; only negatives are skipped.
            if (weight < 0) return;
            
            // Float keys match exactly, so 0.75 and 0.7500001 are counted as two weights.
            if (!BorderWeightsUsed.ContainsKey(weight))
                BorderWeightsUsed[weight] = 0;
            BorderWeightsUsed[weight]++;
        }

        /// <summary>
        /// Add a paragraph style to the inventory
        /// </summary>
        /// <param name="styleName">Style name to add</param>
        public void AddParagraphStyle(string styleName)
        {
            if (string.IsNullOrEmpty(styleName)) return;
            
            if (!ParagraphStylesUsed.ContainsKey(styleName))
                ParagraphStylesUsed[styleName] = 0;
            ParagraphStylesUsed[styleName]++;
        }

        /// <summary>
        /// Get the top N fonts by usage
        /// </summary>
        /// <param name="count">Number of fonts to return</param>
        /// <returns>List of top fonts</returns>
        public List<KeyValuePair<string, int>> GetTopFonts(int count = 10)
        {
            // Ties keep dictionary enumeration order, which is not guaranteed to be stable between
            // runs. A count above the number of entries just returns all of them.
            return FontsUsed.OrderByDescending(x => x.Value).Take(count).ToList();
        }

        /// <summary>
        /// Get the top N colors by usage
        /// </summary>
        /// <param name="count">Number of colors to return</param>
        /// <returns>List of top colors</returns>
        public List<KeyValuePair<string, int>> GetTopColors(int count = 10)
        {
            return FillColorsUsed.OrderByDescending(x => x.Value).Take(count).ToList();
        }

        /// <summary>
        /// Get summary statistics
        /// </summary>
        /// <returns>Summary statistics object</returns>
        public FormattingStats GetStats()
        {
            // On an empty inventory FirstOrDefault yields a default pair, so MostCommonFont and
            // MostCommonColor are null and MostCommonFontSize is 0.
            return new FormattingStats
            {
                TotalFontsUsed = FontsUsed.Count,
                TotalFontSizesUsed = FontSizesUsed.Count,
                TotalColorsUsed = FillColorsUsed.Count,
                TotalBorderWeightsUsed = BorderWeightsUsed.Count,
                MostCommonFont = FontsUsed.OrderByDescending(x => x.Value).FirstOrDefault().Key,
                MostCommonFontSize = FontSizesUsed.OrderByDescending(x => x.Value).FirstOrDefault().Key,
                MostCommonColor = FillColorsUsed.OrderByDescending(x => x.Value).FirstOrDefault().Key
            };
        }
    }

    /// <summary>
    /// Summary statistics for formatting inventory
    /// </summary>
    public class FormattingStats
    {
        /// <summary>
        /// Total number of unique fonts used
        /// </summary>
        public int TotalFontsUsed { get; set; }
        
        /// <summary>
        /// Total number of unique font sizes used
        /// </summary>
        public int TotalFontSizesUsed { get; set; }
        
        /// <summary>
        /// Total number of unique colors used
        /// </summary>
        public int TotalColorsUsed { get; set; }
        
        /// <summary>
        /// Total number of unique border weights used
        /// </summary>
        public int TotalBorderWeightsUsed { get; set; }
        
        /// <summary>
        /// Most commonly used font
        /// </summary>
        public string MostCommonFont { get; set; }
        
        /// <summary>
        /// Most commonly used font size
        /// </summary>
        public int MostCommonFontSize { get; set; }
        
        /// <summary>
        /// Most commonly used color
        /// </summary>
        public string MostCommonColor { get; set; }
    }
}
