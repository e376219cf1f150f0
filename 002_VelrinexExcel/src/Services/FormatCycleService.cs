using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using Velrinex.Core.Utilities;
using Velrinex.Excel.Dialogs;
using Velrinex.Excel.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Service for cycling through number formats (Ctrl+1 shortcut)
    /// </summary>
    public class FormatCycleService
    {
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        private readonly Dictionary<string, int> _formatCycleState;

        // Current format lists built from entries (used by cycle methods)
        private List<string> _generalNumberFormats;
        private List<string> _currencyFormats;
        private List<string> _percentFormats;
        private List<string> _multipleFormats;
        private List<string> _dateFormats;
        private readonly List<int> _borderStyles;

        // Editable format entries (Name + Format pairs) — source of truth
        private List<NumberFormatEntry> _generalNumberEntries;
        private List<NumberFormatEntry> _currencyEntries;
        private List<NumberFormatEntry> _percentEntries;
        private List<NumberFormatEntry> _multipleEntries;
        private List<NumberFormatEntry> _dateEntries;

        // Settings keys
        private const string GeneralNumberCycleName = "General Number Cycle";
        private const string CurrencyCycleName = "Currency Cycle";
        private const string PercentCycleName = "Percent Cycle";
        private const string MultipleCycleName = "Multiple Cycle";
        private const string DateCycleName = "Date Cycle";
        private const string SettingsKeyGeneralNumber = "Formats.GeneralNumberCycle";
        private const string SettingsKeyCurrency = "Formats.CurrencyCycle";
        private const string SettingsKeyPercent = "Formats.PercentCycle";
        private const string SettingsKeyMultiple = "Formats.MultipleCycle";
        private const string SettingsKeyDate = "Formats.DateCycle";
        private const string SettingsKeyActiveCurrency = "Formats.ActiveCurrency";
        private const string SettingsKeyCurrencies = "Formats.Currencies";

        // Placeholder token that the Currency cycle templates use wherever
        // a currency symbol would normally appear. At apply time it's
        // substituted with the format token of the <see cref="ActiveCurrency"/>.
        private const string CurrencySymbolPlaceholder = "{SYM}";

        /// <summary>
        /// Sentinel value meaning "clear the color" rather than "apply a specific
        /// hex". Sits at the END of each default color cycle; the cycle and
        /// palette color functions match it and apply the clear-action instead
        /// of parsing it as a hex.
        /// </summary>
        public const string NoFillSentinel = "NOFILL";

        // Runtime-selected cell currency. Defaults to USD; the host UI sets
        // this via the ActiveCurrency property. The currency cycle templates
        // resolve {SYM} to this currency's token when applied to a range.
        private string _activeCurrency = "USD";

        // Currency catalog; starts from the built-in defaults and is replaced
        // by LoadCyclesFromSettings when a saved catalog exists.
        private List<Velrinex.Core.Models.CurrencyDefinition> _currencies =
            Velrinex.Core.Models.CurrencyDefinition.Defaults();

        public FormatCycleService(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
            _formatCycleState = new Dictionary<string, int>();

            // Initialize default entries (Name + Format pairs)
            InitializeDefaultEntries();

            // Build the Format string lists from entries (used by cycle methods)
            RebuildFormatListsFromEntries();

            // The constructor fills this list, but CycleBorder does not read it; it counts its 6
            // styles directly.
            _borderStyles = new List<int>
            {
                (int)XlLineStyle.xlLineStyleNone,
                (int)XlLineStyle.xlContinuous
            };
        }
        
        /// <summary>
        /// Cycles through the general number formats
        /// </summary>
        public void CycleNumberFormat(Range range)
        {
            if (range == null)
                return;

            try
            {
                // The "_num" suffix keeps this cycle's position apart from other cycles on the
                // same address. CycleBorder, CycleStyle, CycleAlignment, CycleUnderline,
                // CycleMerge and CycleIndent use the bare address, so they share one position.
                string cycleKey = GetCycleKey(range) + "_num";
                int index = GetNextCycleIndex(cycleKey, _generalNumberFormats.Count);
                range.NumberFormat = _generalNumberFormats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                // Silently fail
                System.Diagnostics.Debug.WriteLine($"Error in CycleNumberFormat: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cycles through currency formats (units, thousands, millions, billions)
        /// in the active currency, followed by the symbol-less variants
        /// </summary>
        public void CycleCurrencyFormat(Range range)
        {
            if (range == null)
                return;

            try
            {
                string cycleKey = GetCycleKey(range) + "_cur";
                // A Currency cycle of length 0 throws in GetNextCycleIndex. The catch below
                // swallows it, so the cell is left unchanged.
                int index = GetNextCycleIndex(cycleKey, _currencyFormats.Count);
                string template = _currencyFormats[index];

                // Currency cycle templates carry a {SYM} placeholder for the
                // currency symbol; substitute the user's runtime active
                // currency at apply time. No-op when the template has no
                // placeholder.
                if (!string.IsNullOrEmpty(template) &&
                    template.Contains(CurrencySymbolPlaceholder))
                {
                    // The token is resolved on every press, so changing ActiveCurrency affects the
                    // next press without rebuilding _currencyFormats.
                    template = template.Replace(
                        CurrencySymbolPlaceholder,
                        GetCurrencyToken(_activeCurrency));
                }

                range.NumberFormat = template;
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleCurrencyFormat: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a specific entry from a number format cycle by index
        /// </summary>
        public void ApplyNumberFormatEntry(Range range, string cycleName, int index)
        {
            if (range == null || string.IsNullOrEmpty(cycleName))
                return;

            try
            {
                List<NumberFormatEntry> entries = null;
                switch (cycleName)
                {
                    case GeneralNumberCycleName: entries = _generalNumberEntries; break;
                    case CurrencyCycleName:      entries = _currencyEntries; break;
                    case PercentCycleName:        entries = _percentEntries; break;
                    case MultipleCycleName:       entries = _multipleEntries; break;
                    case DateCycleName:           entries = _dateEntries; break;
                }

                // Unknown cycle names leave entries null, and an index out of range is ignored
                // without a log line.
                if (entries == null || index < 0 || index >= entries.Count)
                    return;

                string format = entries[index].Format;

                // Currency cycle templates may carry a {SYM} placeholder.
                // Substitute the user's active-currency token so direct
                // picks land in the right currency too.
                if (cycleName == CurrencyCycleName &&
                    !string.IsNullOrEmpty(format) &&
                    format.Contains(CurrencySymbolPlaceholder))
                {
                    format = format.Replace(
                        CurrencySymbolPlaceholder,
                        GetCurrencyToken(_activeCurrency));
                }

                range.NumberFormat = format;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyNumberFormatEntry: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cycles through the percent formats
        /// </summary>
        public void CyclePercentFormat(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range) + "_pct";
                int index = GetNextCycleIndex(cycleKey, _percentFormats.Count);
                range.NumberFormat = _percentFormats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CyclePercentFormat: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cycles through the multiple formats
        /// </summary>
        public void CycleMultipleFormat(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range) + "_mult";
                int index = GetNextCycleIndex(cycleKey, _multipleFormats.Count);
                range.NumberFormat = _multipleFormats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleMultipleFormat: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cycles through date formats: Excel standards and Velrinex standards
        /// </summary>
        public void CycleDateFormat(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range) + "_date";
                int index = GetNextCycleIndex(cycleKey, _dateFormats.Count);
                range.NumberFormat = _dateFormats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleDateFormat: {ex.Message}");
            }
        }

        /// <summary>
        /// Increases decimal places in the number format using Excel's native functionality (Ctrl+.)
        /// Excel's native behavior handles adding/removing columns for thousands/millions as needed
        /// </summary>
        public void IncreaseDecimals(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Use Excel's native Increase Decimal command, which properly handles
                // adding columns for thousands/millions format when needed
                _excelApp.CommandBars.ExecuteMso("NumberFormatDecimalMore");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in IncreaseDecimals: {ex.Message}");
            }
        }

        /// <summary>
        /// Decreases decimal places in the number format using Excel's native functionality (Ctrl+,)
        /// Excel's native behavior handles adding/removing columns for thousands/millions as needed
        /// </summary>
        public void DecreaseDecimals(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Use Excel's native Decrease Decimal command, which properly handles
                // adding columns for thousands/millions format when needed
                _excelApp.CommandBars.ExecuteMso("NumberFormatDecimalLess");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in DecreaseDecimals: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through font colors from the user-editable ColorCycle (Settings → Colors → Cycles).
        /// Falls back to the built-in default cycle, then to the palette, if the setting is empty.
        /// </summary>
        public void CycleFontColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                var colors = LoadColorCycleFromSettings("Colors.ColorCycles.FontColors");
                // The palette fallback is reached only when GetDefaultColorCycle returns nothing.
                // For FontColors it always returns entries, so this branch does not run for the
                // font cycle.
                if (colors.Count == 0)
                {
                    // Fallback to palette if setting is empty
                    var palette = Globals.ThisAddIn.ColorPalette;
                    if (palette?.CurrentPalette?.Colors != null)
                    {
                        foreach (var namedColor in palette.CurrentPalette.Colors)
                            colors.Add(namedColor.Color);
                    }
                }
                if (colors.Count == 0) return;

                // A user edit to the settings list can change the cycle's length between presses.
                // The modulo in GetNextCycleIndex keeps the index in range.
                string cycleKey = GetCycleKey(range) + "_font";
                int currentIndex = GetNextCycleIndex(cycleKey, colors.Count);
                string hexColor = colors[currentIndex];

                // NOFILL sentinel from the user's per-family cycle = "set to
                // Excel automatic color" (typically black text). This lets
                // users put NOFILL in any position of their font cycle to
                // drop back to "automatic" mid-cycle.
                if (IsNoFillSentinel(hexColor))
                {
                    range.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                }
                else
                {
                    range.Font.Color = (object)HexToOleColor(hexColor);
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleFontColor: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through fill colors from the user-editable ColorCycle (Settings → Colors → Cycles).
        /// Falls back to the built-in default cycle, then to the palette, if the setting is empty.
        /// </summary>
        public void CycleFillColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                var colors = LoadColorCycleFromSettings("Colors.ColorCycles.FillColors");
                if (colors.Count == 0)
                {
                    // Fallback to palette if setting is empty
                    var palette = Globals.ThisAddIn.ColorPalette;
                    if (palette?.CurrentPalette?.Colors != null)
                    {
                        foreach (var namedColor in palette.CurrentPalette.Colors)
                            colors.Add(namedColor.Color);
                    }
                }
                if (colors.Count == 0) return;

                string cycleKey = GetCycleKey(range) + "_fill";
                int currentIndex = GetNextCycleIndex(cycleKey, colors.Count);
                string hexColor = colors[currentIndex];

                // NOFILL sentinel from the user's per-family cycle = clear
                // the interior fill.
                if (IsNoFillSentinel(hexColor))
                {
                    range.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                }
                else
                {
                    range.Interior.Color = (object)HexToOleColor(hexColor);
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleFillColor: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a font color from the named color palette by index
        /// </summary>
        public void ApplyFontColorByIndex(Range range, int colorIndex)
        {
            if (range == null)
                return;

            try
            {
                var colors = Globals.ThisAddIn.ColorPalette.CurrentPalette.Colors;
                if (colorIndex >= 0 && colorIndex < colors.Count)
                {
                    // NOFILL sentinel = clear back to Excel's automatic color
                    if (IsNoFillSentinel(colors[colorIndex].Color))
                    {
                        range.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    }
                    else
                    {
                        int oleColor = HexToOleColor(colors[colorIndex].Color);
                        range.Font.Color = (object)oleColor;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyFontColorByIndex: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a fill color from the named color palette by index
        /// </summary>
        public void ApplyFillColorByIndex(Range range, int colorIndex)
        {
            if (range == null)
                return;

            try
            {
                var colors = Globals.ThisAddIn.ColorPalette.CurrentPalette.Colors;
                if (colorIndex >= 0 && colorIndex < colors.Count)
                {
                    // NOFILL sentinel = clear the interior fill
                    if (IsNoFillSentinel(colors[colorIndex].Color))
                    {
                        range.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                    }
                    else
                    {
                        int oleColor = HexToOleColor(colors[colorIndex].Color);
                        range.Interior.Color = (object)oleColor;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyFillColorByIndex: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes font color
        /// </summary>
        public void RemoveFontColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                range.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in RemoveFontColor: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes fill color
        /// </summary>
        public void RemoveFillColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                range.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in RemoveFillColor: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies a border color from the named color palette by index (right-click palette)
        /// </summary>
        public void ApplyBorderColorByIndex(Range range, int colorIndex)
        {
            if (range == null)
                return;

            try
            {
                var colors = Globals.ThisAddIn.ColorPalette.CurrentPalette.Colors;
                if (colorIndex >= 0 && colorIndex < colors.Count)
                {
                    // The NOFILL sentinel is not checked here. A palette entry holding it fails
                    // the six-character test, so HexToOleColor returns 0, which Excel shows as
                    // black.
                    int oleColor = HexToOleColor(colors[colorIndex].Color);

                    // Apply color to existing borders
                    XlBordersIndex[] borderIndices = {
                        XlBordersIndex.xlEdgeTop,
                        XlBordersIndex.xlEdgeBottom,
                        XlBordersIndex.xlEdgeLeft,
                        XlBordersIndex.xlEdgeRight
                    };

                    foreach (var borderIndex in borderIndices)
                    {
                        try
                        {
                            Border border = range.Borders[borderIndex];
                            // A border whose LineStyle is null or None keeps its color. Only
                            // borders that are already drawn take the new color, so no new border
                            // appears.
                            if (border.LineStyle != null &&
                                (int)border.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                            {
                                border.Color = (object)oleColor;
                            }
                        }
                        catch
                        {
                            // Some borders might not be applicable
                        }
                    }

                    // Also handle inside borders
                    if (range.Cells.Count > 1)
                    {
                        XlBordersIndex[] insideIndices = {
                            XlBordersIndex.xlInsideHorizontal,
                            XlBordersIndex.xlInsideVertical
                        };

                        foreach (var borderIndex in insideIndices)
                        {
                            try
                            {
                                Border border = range.Borders[borderIndex];
                                if (border.LineStyle != null &&
                                    (int)border.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                                {
                                    border.Color = (object)oleColor;
                                }
                            }
                            catch
                            {
                                // Some borders might not be applicable
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyBorderColorByIndex: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes border color (resets to automatic)
        /// </summary>
        public void RemoveBorderColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                XlBordersIndex[] borderIndices = {
                    XlBordersIndex.xlEdgeTop,
                    XlBordersIndex.xlEdgeBottom,
                    XlBordersIndex.xlEdgeLeft,
                    XlBordersIndex.xlEdgeRight,
                    XlBordersIndex.xlInsideHorizontal,
                    XlBordersIndex.xlInsideVertical
                };

                foreach (var borderIndex in borderIndices)
                {
                    try
                    {
                        Border border = range.Borders[borderIndex];
                        if (border.LineStyle != null &&
                            (int)border.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                        {
                            border.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                        }
                    }
                    catch
                    {
                        // Some borders might not be applicable
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in RemoveBorderColor: {ex.Message}");
            }
        }

        // ───────────────────────────────────────────────────────────────
        // Per-family ColorCycle helpers
        // ───────────────────────────────────────────────────────────────

        /// <summary>
        /// Loads a per-family hex color cycle from settings. Falls back to the
        /// built-in default cycle when the setting key is missing or empty.
        /// The font cycle is reset once to the current default (one-shot v3
        /// migration) and written back to settings.
        /// </summary>
        private List<string> LoadColorCycleFromSettings(string settingKey)
        {
            var colors = new List<string>();

            try
            {
                // Read the value by walking the settings JSON along the key path.
                var root = (Newtonsoft.Json.Linq.JObject)Velrinex.Core.Settings.SettingsManager.Instance.GetAllSettings();
                if (root != null)
                {
                    var token = root.SelectToken(settingKey);
                    if (token is Newtonsoft.Json.Linq.JArray arr)
                    {
                        foreach (var jt in arr)
                        {
                            string s = jt.Value<string>();
                            // Empty strings and JSON nulls are dropped, so they cannot become a
                            // black slot through HexToOleColor.
                            if (!string.IsNullOrEmpty(s)) colors.Add(s);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading color cycle from {settingKey}: {ex.Message}");
            }

            // Defaults only when nothing is saved (empty array OR missing key)
            // so the user's saved settings always win.
            if (colors.Count == 0)
                colors = GetDefaultColorCycle(settingKey);

            // One-shot font cycle migration: until the v3 marker is written,
            // replace the font cycle with the current default, store it under
            // the setting path and mark it migrated.
            if (settingKey.EndsWith("FontColors", StringComparison.OrdinalIgnoreCase) &&
                Velrinex.Core.Settings.SettingsManager.Instance
                    .GetString("Colors.ColorCycles.FontColorsMigratedV3", "") != "true")
            {
                colors = GetDefaultColorCycle(settingKey);
                try
                {
                    var settingsRoot = Velrinex.Core.Settings.SettingsManager.Instance.GetAllSettings();
                    if (settingsRoot != null)
                    {
                        // Walks the dotted key and creates any missing parent objects, then writes
                        // the default list as the leaf array.
                        string[] pathParts = settingKey.Split('.');
                        Newtonsoft.Json.Linq.JObject node = settingsRoot;
                        for (int i = 0; i < pathParts.Length - 1; i++)
                        {
                            if (node[pathParts[i]] == null)
                                node[pathParts[i]] = new Newtonsoft.Json.Linq.JObject();
                            // If a path part already holds a value that is not an object, the "as"
                            // cast makes node null, and the next step throws into the best-effort
                            // catch.
                            node = node[pathParts[i]] as Newtonsoft.Json.Linq.JObject;
                        }
                        object[] values = colors.ToArray();
                        node[pathParts[pathParts.Length - 1]] = new Newtonsoft.Json.Linq.JArray(values);
                    }
                    Velrinex.Core.Settings.SettingsManager.Instance.SetString("Colors.ColorCycles.FontColorsMigratedV3", "true");
                    Velrinex.Core.Settings.SettingsManager.Instance.Save();
                }
                catch
                {
                    // Migration is best-effort
                }
            }

            return colors;
        }

        /// <summary>
        /// Returns the hardcoded default cycle for the given setting key.
        /// </summary>
        private List<string> GetDefaultColorCycle(string settingKey)
        {
            // Every family ends with a NOFILL entry (natural cycle tail).
            if (settingKey.EndsWith("FontColors", StringComparison.OrdinalIgnoreCase))
            {
                // Cycle order: Blue → Green → White → Red → Purple → Orange →
                // Pink → NOFILL → wrap.
                return new List<string>
                {
                    "#0000FF",   // Blue
                    "#008000",   // Green
                    "#FFFFFF",   // White
                    "#FF0000",   // Red
                    "#800080",   // Purple
                    "#FF8C00",   // Orange
                    "#FF80C0",   // Pink
                    NoFillSentinel  // clear font color
                };
            }

            if (settingKey.EndsWith("FillColors", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "#99CCFF", "#FFFFCC", "#FFCCCC", "#FFFFFF", "#203864", NoFillSentinel };

            if (settingKey.EndsWith("BorderColors", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "#000000", "#203864", "#2F5597", "#999999", NoFillSentinel };

            // Unknown family — empty so the caller's palette-fallback path kicks in.
            return new List<string>();
        }

        /// <summary>
        /// Test whether a stored cycle slot represents the NOFILL sentinel.
        /// Comparison is case-insensitive so users who write "nofill" or
        /// "NoFill" in their settings still trigger the clear action.
        /// </summary>
        public static bool IsNoFillSentinel(string hex)
        {
            // Null and empty strings never match, so an empty slot is not taken as a clear.
            return !string.IsNullOrEmpty(hex) &&
                   hex.Equals(NoFillSentinel, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts a #RGB hex string to an OLE color integer (BGR format)
        /// </summary>
        public static int HexToOleColor(string hex)
        {
            // Empty, null or wrongly sized input gives 0, which is black. A six-character string
            // that is not hex makes Convert throw, and the caller's catch handles it.
            if (string.IsNullOrEmpty(hex)) return 0;
            hex = hex.TrimStart('#');
            // Only the #RRGGBB form is accepted. Three-digit shorthand such as "#F00" returns 0.
            if (hex.Length != 6) return 0;

            int red = Convert.ToInt32(hex.Substring(0, 2), 16);
            int green = Convert.ToInt32(hex.Substring(2, 2), 16);
            int blue = Convert.ToInt32(hex.Substring(4, 2), 16);

            // OLE color is BGR format
            return (blue << 16) | (green << 8) | red;
        }
        
        /// <summary>
        /// Cycles through border styles: none, bottom, top and bottom, outline, grid, heavy bottom
        /// </summary>
        public void CycleBorder(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                // The key is the bare address with no suffix. CycleStyle, CycleAlignment,
                // CycleUnderline, CycleMerge and CycleIndent use the same key, so pressing one of
                // them moves where this cycle resumes.
                string cycleKey = GetCycleKey(range);
                // The 6 must match the cases 0 to 5 in ApplyBorderStyle. An index with no case
                // falls to default and only clears the borders.
                int index = GetNextCycleIndex(cycleKey, 6); // 6 styles including none
                
                ApplyBorderStyle(range, index);
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleBorder: {ex.Message}");
            }
        }
        
        #region New Format Cycling Methods (to be implemented)
        
        /// <summary>
        /// Cycles through named styles (Ctrl+7 shortcut)
        /// </summary>
        public void CycleStyle(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string[] styleNames = { "Normal", "Good", "Bad", "Neutral", "Input", "Output" };
                string cycleKey = GetCycleKey(range);
                int index = GetNextCycleIndex(cycleKey, styleNames.Length);
                
                // Apply the style if it exists in the workbook
                try
                {
                    Microsoft.Office.Interop.Excel.Style style = _excelApp.ActiveWorkbook.Styles[styleNames[index]];
                    // The cycle position moves even when the style is missing and nothing is
                    // applied, so that slot is skipped silently.
                    range.Style = style;
                }
                catch
                {
                    // Style doesn't exist, skip
                }
                
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleStyle: {ex.Message}");
            }
        }
        
        
        /// <summary>
        /// Cycles through alignment options (Ctrl+8 shortcut)
        /// </summary>
        public void CycleAlignment(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range);
                int index = GetNextCycleIndex(cycleKey, 4);
                
                switch (index)
                {
                    case 0: // Left
                        range.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                        break;
                    case 1: // Center
                        range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        break;
                    case 2: // Right
                        range.HorizontalAlignment = XlHAlign.xlHAlignRight;
                        break;
                    // Center-across-selection takes effect only when the cells to the right are
                    // empty.
                    case 3: // Center across selection
                        range.HorizontalAlignment = XlHAlign.xlHAlignCenterAcrossSelection;
                        break;
                }
                
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleAlignment: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through underline styles (Ctrl+U shortcut)
        /// </summary>
        public void CycleUnderline(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range);
                int index = GetNextCycleIndex(cycleKey, 5);
                
                switch (index)
                {
                    case 0: // None
                        range.Font.Underline = XlUnderlineStyle.xlUnderlineStyleNone;
                        break;
                    case 1: // Single
                        range.Font.Underline = XlUnderlineStyle.xlUnderlineStyleSingle;
                        break;
                    case 2: // Single Accounting
                        range.Font.Underline = XlUnderlineStyle.xlUnderlineStyleSingleAccounting;
                        break;
                    case 3: // Double
                        range.Font.Underline = XlUnderlineStyle.xlUnderlineStyleDouble;
                        break;
                    case 4: // Double Accounting
                        range.Font.Underline = XlUnderlineStyle.xlUnderlineStyleDoubleAccounting;
                        break;
                }
                
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleUnderline: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through merge options (Ctrl+M shortcut)
        /// </summary>
        public void CycleMerge(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range);
                int index = GetNextCycleIndex(cycleKey, 3);
                
                // First check if already merged
                if (range.MergeCells)
                {
                    range.UnMerge();
                    // When index is 0, the method falls through to case 0, which does nothing
                    // because the unmerge has already happened.
                    if (index > 0) // If cycling to next state, reset to unmerged
                    {
                        UpdateCycleState(cycleKey, 0);
                        return;
                    }
                }
                
                switch (index)
                {
                    case 0: // Unmerge
                        // Already unmerged above
                        break;
                    case 1: // Merge
                        range.Merge(false);
                        range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        break;
                    case 2: // Merge, centered across selection
                        range.Merge(false);
                        range.HorizontalAlignment = XlHAlign.xlHAlignCenterAcrossSelection;
                        break;
                }
                
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleMerge: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cycles through indent levels (Ctrl+, shortcut)
        /// </summary>
        public void CycleIndent(Range range)
        {
            if (range == null)
                return;
                
            try
            {
                string cycleKey = GetCycleKey(range);
                int index = GetNextCycleIndex(cycleKey, 4); // 0-3 indent levels
                
                // IndentLevel is set directly from 0 to 3. A level set from outside this cycle is
                // overwritten on the next press.
                range.IndentLevel = index;
                
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleIndent: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Applies Auto-Color to a range (Ctrl+0 shortcut)
        /// Colors text based on its type: Input (Blue), Formula (Black), Worksheet Link (Green),
        /// Workbook Link (Purple), Hyperlink (Orange), External Data (Dark Gray), Error (Red).
        /// Each color can be overridden in settings.
        /// </summary>
        public void ApplyAutoColor(Range range, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (range == null)
                return;

            try
            {
                // Check behavior settings
                var settingsManager = Velrinex.Core.Settings.SettingsManager.Instance;
                // Settings are reloaded from storage on every call, so edits made outside this
                // session take effect without a restart.
                settingsManager.Load();

                // Configured color for a cell type, or the default when not set
                string ColorFor(string cellType, string defaultHex)
                {
                    string configured = settingsManager.GetString($"Colors.AutoColor.{cellType}.FontColor", "");
                    return string.IsNullOrEmpty(configured) ? defaultHex : configured;
                }

                // Define auto-color mapping
                var autoColorMap = new Dictionary<string, string>
                {
                    { "HardcodedInput", ColorFor("HardcodedInput", "#0000FF") },  // Blue for hardcoded inputs
                    { "Formula", ColorFor("Formula", "#000000") },                // Black for existing formulas
                    { "WorksheetLink", ColorFor("WorksheetLink", "#008000") },    // Green for links to other worksheets
                    { "WorkbookLink", ColorFor("WorkbookLink", "#800080") },      // Purple for links to other workbooks
                    { "Hyperlink", ColorFor("Hyperlink", "#FF8C00") },            // Orange for hyperlinks
                    { "ExternalData", ColorFor("ExternalData", "#404040") },      // Dark gray for external data functions
                    { "Error", ColorFor("Error", "#FF0000") }                      // Red for error values
                };
                
                // Dates default to true if not set; only an explicit "true" enables them otherwise
                string autoColorDatesStr = settingsManager.GetString("Colors.AutoColor.Behavior.Dates", "");
                // The check is on the exact string. A missing value means on, "true" means on, and
                // any other text, including "True", means off.
                bool autoColorDates = string.IsNullOrEmpty(autoColorDatesStr) || autoColorDatesStr == "true";
                
                // Text coloring is on only for the exact string "true".
                bool autoColorText = settingsManager.GetString("Colors.AutoColor.Behavior.Text", "") == "true";
                
                // Save application state
                bool originalScreenUpdating = _excelApp.ScreenUpdating;
                XlCalculation originalCalculation = _excelApp.Calculation;
                
                // Apply display settings for performance
                _excelApp.ScreenUpdating = false;
                // Screen updates and recalculation are turned off for the loop. The finally block
                // below restores both even if a cell throws.
                _excelApp.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
                
                try
                {
                    // Process each cell
                    foreach (Range cell in range.Cells)
                    {
                        // Determine cell type and apply appropriate color
                        string cellType = ClassifyCellType(cell, autoColorDates, autoColorText);
                
                        // Null means the cell is left as it is. Types with no mapping are skipped
                        // too.
                        if (!string.IsNullOrEmpty(cellType) && autoColorMap.ContainsKey(cellType))
                        {
                            string hexColor = autoColorMap[cellType];
                            int oleColor = HexToOleColor(hexColor);
                            cell.Font.Color = (object)oleColor;
                        }
                    }
                }
                finally
                {
                    _excelApp.ScreenUpdating = originalScreenUpdating;
                    _excelApp.Calculation = originalCalculation;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyAutoColor: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Classifies a cell's type based on its content and formulas
        /// </summary>
        private string ClassifyCellType(Range cell, bool autoColorDates = true, bool autoColorText = false)
        {
            try
            {
                // Check if cell has an error value
                try
                {
                    bool isError = false;
                    try
                    {
                        // An error check runs before any other test, so an error is red even when
                        // the cell holds a formula or a link.
                        isError = _excelApp.WorksheetFunction.IsError(cell);
                    }
                    catch
                    {
                        // IsError might fail on some cell types
                    }
                    
                    if (isError)
                    {
                        return "Error"; // Red for Excel error values
                    }
                }
                catch
                {
                    // If error checking fails, continue with other checks
                }
                
                // Check if cell has a formula
                bool hasFormula = false;
                try
                {
                    hasFormula = cell.HasFormula;
                }
                catch
                {
                    // If HasFormula fails, continue gracefully
                }
                
                if (hasFormula)
                {
                    string formula = "";
                    try
                    {
                        formula = cell.Formula?.ToString() ?? "";
                    }
                    catch
                    {
                        // If formula can't be read, continue gracefully
                    }
                    
                    string upperFormula = formula.ToUpperInvariant();
                    
                    // Check for links (brackets indicate external file references)
                    if (formula.Contains("[") && formula.Contains("]"))
                    {
                        return "WorkbookLink";
                    }
                    
                    // Check for external data functions
                    foreach (string function in ExternalDataFunctions)
                    {
                        // The name must be followed by '(' to count. Matching is on the
                        // upper-cased formula, so a lower-case call also matches.
                        if (upperFormula.Contains(function + "("))
                        {
                            return "ExternalData";
                        }
                    }
                    
                    // Check for worksheet links (exclamation mark indicates different sheet reference)
                    if (formula.Contains("!"))
                    {
                        return "WorksheetLink";
                    }
                    
                    // Existing formula
                    return "Formula";
                }
                
                // Check for hyperlinks
                try
                {
                    if (cell.Hyperlinks.Count > 0)
                    {
                        return "Hyperlink";
                    }
                }
                catch
                {
                    // If Hyperlinks check fails, continue
                }
                
                // Check if it's an input (hardcoded value)
                bool hasValue = cell.Value != null && cell.Value.ToString() != "";
                if (hasValue)
                {
                    // Check for dates - many dates are stored as doubles or actual Date types
                    if (autoColorDates)
                    {
                        try
                        {
                            // Check if value is a DateTime
                            var value = cell.Value;
                            // A DateTime value counts as an input only when autoColorDates is on.
                            // Otherwise the numeric test below decides.
                            if (value is DateTime)
                            {
                                return "HardcodedInput";
                            }
                            
                            // Some date values might be stored as doubles (days since 1900)
                            // Check NumberFormat to see if it's a date format
                            if (value is double)
                            {
                                // The number format is lowered first, so any 'd' matches,
                                // including the one in "General" or a literal 'd'. A numeric value
                                // that matches counts as an input either way.
                                string numberFormat = cell.NumberFormat?.ToString()?.ToLowerInvariant() ?? "";
                                // Excel date formats typically contain d, m, or y
                                if (numberFormat.Contains("d") || numberFormat.Contains("m/") || 
                                    numberFormat.Contains("/m") || numberFormat.Contains("yy") || 
                                    numberFormat.Contains("mmm"))
                                {
                                    return "HardcodedInput";
                                }
                            }
                        }
                        catch
                        {
                            // If date check fails, continue with other checks
                        }
                    }
                    
                    // Check for numeric values
                    var cellValue = cell.Value;
                    // When dates are off and the value is a DateTime, it matches none of these
                    // types. It then counts as an input only if text coloring is on.
                    if (cellValue is double || cellValue is int || cellValue is decimal || 
                        cellValue is float || cellValue is long)
                    {
                        return "HardcodedInput";
                    }
                    
                    // Only color text if enabled
                    if (autoColorText)
                    {
                        return "HardcodedInput";
                    }
                    
                    // Text values are not colored by default
                    return null;
                }
                
                // Empty cells or other types are not colored
                return null;
            }
            catch
            {
                return null;
            }
        }
        
        // External data functions that indicate live connections
        private static readonly string[] ExternalDataFunctions = new string[]
        {
            "BDH", "BDP", "BDS", "BDL", "BDHIST", "CIQ", "CIQFUNC", 
            "FDS", "FQL", "RTD", "IBES", "QAD"
        };
        
        /// <summary>
        /// Applies Auto-Color to a specific worksheet based on cell content analysis
        /// </summary>
        /// <param name="sheet">Worksheet to analyze and color</param>
        /// <param name="palette">Color palette manager</param>
        public void ApplyAutoColorToSheet(Microsoft.Office.Interop.Excel.Worksheet sheet, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (sheet == null)
                return;

            try
            {
                // UsedRange covers only the cells Excel treats as used. Cells outside it are never
                // classified.
                Range usedRange = sheet.UsedRange;
                if (usedRange != null)
                {
                    ApplyAutoColor(usedRange, palette);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyAutoColorToSheet: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Applies auto-color to all worksheets in a workbook
        /// </summary>
        /// <param name="workbook">Workbook to apply auto-color to</param>
        /// <param name="palette">Color palette manager</param>
        public void ApplyAutoColorToWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (workbook == null)
                return;

            try
            {
                // Each sheet runs ApplyAutoColor separately, so settings are reloaded and
                // calculation mode is toggled once per sheet.
                foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in workbook.Worksheets)
                {
                    ApplyAutoColorToSheet(sheet, palette);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyAutoColorToWorkbook: {ex.Message}");
            }
        }
        

        #endregion

        #region New Format Cycling Methods

        /// <summary>
        /// Cycles through vertical alignment options (top/center/bottom)
        /// </summary>
        public void CycleVerticalAlignment(Range range)
        {
            if (range == null)
                return;

            try
            {
                string cycleKey = GetCycleKey(range) + "_valign";
                int currentIndex = GetNextCycleIndex(cycleKey, 3); // top, center, bottom

                switch (currentIndex)
                {
                    case 0: // Top
                        range.VerticalAlignment = XlVAlign.xlVAlignTop;
                        break;
                    case 1: // Center
                        range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        break;
                    case 2: // Bottom
                        range.VerticalAlignment = XlVAlign.xlVAlignBottom;
                        break;
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleVerticalAlignment: {ex.Message}");
            }
        }


        /// <summary>
        /// Right indent cycling
        /// </summary>
        public void CycleRightIndent(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Right indent is right alignment with an indent level. The "_rindent" suffix keeps
                // this cycle apart from CycleIndent's left indent on the same address.
                string cycleKey = GetCycleKey(range) + "_rindent";
                int index = GetNextCycleIndex(cycleKey, 4); // 0-3 indent levels

                range.HorizontalAlignment = XlHAlign.xlHAlignRight;
                range.IndentLevel = index;

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleRightIndent: {ex.Message}");
            }
        }

        /// <summary>
        /// Directional border cycling
        /// </summary>
        public void CycleDirectionalBorder(Range range, XlBordersIndex direction)
        {
            if (range == null)
                return;

            try
            {
                // Each edge keeps its own position (the edge's number is in the key): thin, thick,
                // then none.
                string cycleKey = GetCycleKey(range) + "_border" + (int)direction;
                int index = GetNextCycleIndex(cycleKey, 3);

                switch (index)
                {
                    case 0: // Thin
                        range.Borders[direction].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[direction].Weight = XlBorderWeight.xlThin;
                        break;
                    case 1: // Thick
                        range.Borders[direction].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[direction].Weight = XlBorderWeight.xlThick;
                        break;
                    case 2: // None
                        range.Borders[direction].LineStyle = XlLineStyle.xlLineStyleNone;
                        break;
                }

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleDirectionalBorder: {ex.Message}");
            }
        }

        /// <summary>
        /// Inside border cycling
        /// </summary>
        public void CycleInsideBorders(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Inside lines: all, horizontal only, vertical only, then none. A single cell has no
                // inside lines, so nothing shows there.
                string cycleKey = GetCycleKey(range) + "_inside";
                int index = GetNextCycleIndex(cycleKey, 4);

                switch (index)
                {
                    case 0: // All inside lines
                        range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlContinuous;
                        break;
                    case 1: // Horizontal only
                        range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlLineStyleNone;
                        break;
                    case 2: // Vertical only
                        range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlLineStyleNone;
                        range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlContinuous;
                        break;
                    case 3: // None
                        range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlLineStyleNone;
                        range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlLineStyleNone;
                        break;
                }

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleInsideBorders: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles font style combinations (bold and italic only)
        /// </summary>
        public void CycleFontStyle(Range range)
        {
            if (range == null)
                return;

            try
            {
                string cycleKey = GetCycleKey(range) + "_style";
                int currentIndex = GetNextCycleIndex(cycleKey, 4); // normal, bold, italic, bold+italic

                switch (currentIndex)
                {
                    case 0: // Normal
                        range.Font.Bold = false;
                        range.Font.Italic = false;
                        break;
                    case 1: // Bold
                        range.Font.Bold = true;
                        range.Font.Italic = false;
                        break;
                    case 2: // Italic
                        range.Font.Bold = false;
                        range.Font.Italic = true;
                        break;
                    case 3: // Bold + Italic
                        range.Font.Bold = true;
                        range.Font.Italic = true;
                        break;
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleFontStyle: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles font size through a fixed list of sizes (8 to 20)
        /// </summary>
        public void CycleFontSize(Range range)
        {
            if (range == null)
                return;

            try
            {
                int[] fontSizes = { 8, 9, 10, 11, 12, 14, 16, 18, 20 };
                string cycleKey = GetCycleKey(range) + "_size";
                int currentIndex = GetNextCycleIndex(cycleKey, fontSizes.Length);

                // The sizes run 8 to 20 with gaps above 12. A cell at an unlisted size, such as
                // 13, still jumps to whatever slot the stored index gives.
                range.Font.Size = fontSizes[currentIndex];

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleFontSize: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles font size up by one step
        /// </summary>
        public void IncreaseFontSize(Range range)
        {
            if (range == null)
                return;

            try
            {
                foreach (Range cell in range.Cells)
                {
                    // A range of one cell with mixed fonts can report null, so that cell is
                    // skipped.
                    if (cell.Font.Size != null)
                    {
                        // Increase font size by 1 (common Excel behavior)
                        cell.Font.Size = (double)cell.Font.Size + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in IncreaseFontSize: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles font size down by one step
        /// </summary>
        public void DecreaseFontSize(Range range)
        {
            if (range == null)
                return;

            try
            {
                foreach (Range cell in range.Cells)
                {
                    if (cell.Font.Size != null)
                    {
                        // Decrease font size by 1 (minimum of 1)
                        if ((double)cell.Font.Size > 1)
                        {
                            cell.Font.Size = (double)cell.Font.Size - 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in DecreaseFontSize: {ex.Message}");
            }
        }

        /// <summary>
        /// Increases table size by increasing both fonts and row heights (for input tables)
        /// </summary>
        public void IncreaseTableSize(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Increase font size by 1 for each cell in range
                foreach (Range cell in range.Cells)
                {
                    if (cell.Font.Size != null)
                    {
                        cell.Font.Size = (double)cell.Font.Size + 1;
                    }
                }

                // Increase row height by a factor of 1.1
                range.RowHeight = range.RowHeight * 1.1;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in IncreaseTableSize: {ex.Message}");
            }
        }

        /// <summary>
        /// Decreases table size by decreasing both fonts and row heights (for input tables)
        /// </summary>
        public void DecreaseTableSize(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Decrease font size by 1 for each cell in range
                foreach (Range cell in range.Cells)
                {
                    // The font size stops at 1, but the row height below still shrinks.
                    if (cell.Font.Size != null && (double)cell.Font.Size > 1)
                    {
                        cell.Font.Size = (double)cell.Font.Size - 1;
                    }
                }

                // Decrease row height by a factor of 0.9
                range.RowHeight = range.RowHeight * 0.9;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in DecreaseTableSize: {ex.Message}");
            }
        }

        // Formats taken by PaintbrushCapture, one per distinct captured cell format;
        // PaintbrushApply cycles through them.
        private readonly List<Dictionary<string, object>> _paintbrushFormats = new List<Dictionary<string, object>>();

        /// <summary>
        /// Captures formatting for the paintbrush
        /// </summary>
        public void PaintbrushCapture(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Each distinct format among the selected cells becomes one step of the apply cycle,
                // in the order the cells come.
                _paintbrushFormats.Clear();
                foreach (Range cell in range.Cells)
                {
                    var format = new Dictionary<string, object>
                    {
                        ["NumberFormat"] = cell.NumberFormat,
                        ["FontName"] = cell.Font.Name,
                        ["FontSize"] = cell.Font.Size,
                        ["Bold"] = cell.Font.Bold,
                        ["Italic"] = cell.Font.Italic,
                        ["FontColor"] = cell.Font.Color,
                        ["FillPattern"] = cell.Interior.Pattern,
                        ["FillColor"] = cell.Interior.Color,
                        ["HorizontalAlignment"] = cell.HorizontalAlignment
                    };
                    if (!_paintbrushFormats.Any(f => f.Values.SequenceEqual(format.Values)))
                        _paintbrushFormats.Add(format);
                }

                // A new capture starts every range's apply cycle again at its first format.
                foreach (string key in _formatCycleState.Keys.Where(k => k.EndsWith("_paint")).ToList())
                    _formatCycleState.Remove(key);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in PaintbrushCapture: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies captured paintbrush formatting
        /// </summary>
        public void PaintbrushApply(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Nothing captured yet: GetNextCycleIndex must not get a cycle length of 0.
                if (_paintbrushFormats.Count == 0)
                    return;

                string cycleKey = GetCycleKey(range) + "_paint";
                int index = GetNextCycleIndex(cycleKey, _paintbrushFormats.Count);
                Dictionary<string, object> format = _paintbrushFormats[index];

                range.NumberFormat = format["NumberFormat"];
                range.Font.Name = format["FontName"];
                range.Font.Size = format["FontSize"];
                range.Font.Bold = format["Bold"];
                range.Font.Italic = format["Italic"];
                range.Font.Color = format["FontColor"];
                // A cell with no fill still reports a colour, so its pattern decides.
                if (Convert.ToInt32(format["FillPattern"]) == (int)XlPattern.xlPatternNone)
                    range.Interior.Pattern = XlPattern.xlPatternNone;
                else
                    range.Interior.Color = format["FillColor"];
                range.HorizontalAlignment = format["HorizontalAlignment"];

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in PaintbrushApply: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles text case (upper → lower → proper)
        /// </summary>
        public void CycleCase(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Determine current case from first cell
                string firstCellText = "";
                // Only the first cell sets the target case. All other cells get that same case
                // whatever they currently hold.
                try { firstCellText = range.Cells[1, 1].Text?.ToString() ?? ""; } catch { }
                if (string.IsNullOrEmpty(firstCellText)) return;

                // The numbers in currentCase are the next action, not the current state: 0 upper,
                // 1 lower, 2 proper.
                int currentCase; // 0=upper, 1=lower, 2=proper
                // Text with no letters, such as "123", equals its upper-case form. It is therefore
                // treated as upper case, and the next state is lower.
                if (firstCellText == firstCellText.ToUpperInvariant())
                    currentCase = 1; // was upper → next is lower
                else if (firstCellText == firstCellText.ToLowerInvariant())
                    currentCase = 2; // was lower → next is proper
                else
                    currentCase = 0; // other → next is upper

                foreach (Range cell in range.Cells)
                {
                    try
                    {
                        // Formula cells are skipped, because writing a value would replace the
                        // formula.
                        if (cell.HasFormula) continue;
                        string text = cell.Value?.ToString() ?? "";
                        if (string.IsNullOrEmpty(text)) continue;

                        string result;
                        switch (currentCase)
                        {
                            case 0: result = text.ToUpperInvariant(); break;
                            case 1: result = text.ToLowerInvariant(); break;
                            // The text is lowered first because ToTitleCase leaves words that are
                            // all upper case unchanged. "ACME CORP" becomes "Acme Corp" only after
                            // lowering.
                            case 2: result = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant()); break;
                            default: result = text; break;
                        }
                        // Writing the string back replaces the original value with text, so a
                        // number-looking value can become text.
                        cell.Value = result;
                    }
                    catch { /* skip cells that can't be set */ }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleCase: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through list formatting
        /// </summary>
        public void CycleList(Range range)
        {
            if (range == null)
                return;

            try
            {
                // The prefix goes into the number format, so the cell values stay as they are:
                // bullet, dash, numbered (1., 2., ... down the selection), then none. Empty cells
                // are skipped and take no number.
                string cycleKey = GetCycleKey(range) + "_list";
                int index = GetNextCycleIndex(cycleKey, 4);

                int number = 0;
                foreach (Range cell in range.Cells)
                {
                    if (string.IsNullOrEmpty(Convert.ToString(cell.Value)))
                        continue;

                    switch (index)
                    {
                        case 0: // Bullet
                            cell.NumberFormat = "\"\u2022 \"@";
                            break;
                        case 1: // Dash
                            cell.NumberFormat = "\"\u2013 \"@";
                            break;
                        case 2: // Numbered
                            number++;
                            cell.NumberFormat = "\"" + number + ". \"@";
                            break;
                        case 3: // None
                            cell.NumberFormat = "General";
                            break;
                    }
                }

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleList: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggles leader dots
        /// </summary>
        public void ToggleLeaderDots(Range range)
        {
            if (range == null)
                return;

            try
            {
                // "@*." repeats the dot after the text to the cell's edge. As in CycleCase, the first
                // cell decides: when it has leader dots all cells lose them, otherwise all get them.
                string firstFormat = Convert.ToString(range.Cells[1, 1].NumberFormat) ?? "";
                range.NumberFormat = firstFormat.Contains("*.") ? "General" : "@*.";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ToggleLeaderDots: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles footnote format
        /// </summary>
        public void CycleFootnote(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Footnote numbers are superscripted and shown as 1, 1), (1) or 1. by the number
                // format, so the cell keeps its number.
                string[] footnoteFormats = { "0", "0\")\"", "\"(\"0\")\"", "0\".\"" };
                string cycleKey = GetCycleKey(range) + "_footnote";
                int index = GetNextCycleIndex(cycleKey, footnoteFormats.Length);

                range.NumberFormat = footnoteFormats[index];
                range.Font.Superscript = true;

                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleFootnote: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggles footnote format
        /// </summary>
        public void ToggleFootnote(Range range)
        {
            if (range == null)
                return;

            try
            {
                // Superscript comes off only when every cell has it. A mixed selection reads null
                // and gets it on all cells.
                bool allSuperscript = range.Font.Superscript is bool superscript && superscript;
                range.Font.Superscript = !allSuperscript;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ToggleFootnote: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggles sum bar styling
        /// </summary>
        public void ToggleSumBar(Range range)
        {
            if (range == null)
                return;

            try
            {
                // A sum bar is the thin line over the totals. It comes off only when the whole top
                // edge has one; otherwise (none, or only some cells) it is drawn along the whole edge.
                object lineStyle = range.Borders[XlBordersIndex.xlEdgeTop].LineStyle;
                if (lineStyle != null && Convert.ToInt32(lineStyle) == (int)XlLineStyle.xlContinuous)
                {
                    range.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlLineStyleNone;
                }
                else
                {
                    range.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                    range.Borders[XlBordersIndex.xlEdgeTop].Weight = XlBorderWeight.xlThin;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ToggleSumBar: {ex.Message}");
            }
        }
        
        #endregion

        #region Helper Methods
        
        /// <summary>
        /// Gets a unique key for a range to track cycling state
        /// </summary>
        private string GetCycleKey(Range range)
        {
            try
            {
                // Touch the cell count first so an invalid range falls back
                // to the generic key, then use the range address as the key
                _ = range.Cells.Count;
                // The address is relative, for example "B2:D5". The sheet is not part of it, so
                // the same address on two sheets shares one cycle position.
                return range.Address[false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
            }
            catch
            {
                // Fallback to a generic key if address retrieval fails
                return "default";
            }
        }
        
        /// <summary>
        /// Gets the next cycle index, initializing if needed
        /// </summary>
        private int GetNextCycleIndex(string key, int cycleLength)
        {
            // The first press on a key always yields index 0 and stores it here, so the first
            // press shows the first entry rather than the second.
            if (!_formatCycleState.ContainsKey(key))
            {
                _formatCycleState[key] = 0;
                return 0;
            }
            
            // Increment to next format in cycle
            int currentIndex = _formatCycleState[key];
            // Wraps to 0 after the last slot. For cycleLength 3 and stored index 2, (2 + 1) % 3 =
            // 0. A cycleLength of 0 throws DivideByZeroException, so callers must check that their
            // list is not empty before calling.
            return (currentIndex + 1) % cycleLength;
        }
        
        /// <summary>
        /// Updates the cycle state for a given key
        /// </summary>
        private void UpdateCycleState(string key, int index)
        {
            _formatCycleState[key] = index;
        }
        
        /// <summary>
        /// Applies a specific border style to the range
        /// </summary>
        private void ApplyBorderStyle(Range range, int styleIndex)
        {
            try
            {
                // Clear existing borders first
                range.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
                
                switch (styleIndex)
                {
                    case 1: // Bottom Border
                        range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThin;
                        break;
                        
                    // This case sets no weight, so Excel's current default weight applies.
                    case 2: // Top and bottom
                        range.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                        break;
                        
                    // BorderAround2 draws only the outer edges. The clear at the start of the
                    // method has already removed the inner lines.
                    case 3: // Outline
                        range.BorderAround2(XlLineStyle.xlContinuous, XlBorderWeight.xlThin, 
                            XlColorIndex.xlColorIndexAutomatic, Type.Missing, Type.Missing);
                        break;
                        
                    case 4: // Grid (all borders)
                        range.Borders.LineStyle = XlLineStyle.xlContinuous;
                        break;
                        
                    case 5: // Heavy Border (thick bottom)
                        // Weight is set before LineStyle here, but after LineStyle in case 1.
                        range.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThick;
                        range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                        break;
                        
                    case 0: // None
                    default:
                        // Already cleared above
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ApplyBorderStyle: {ex.Message}");
            }
        }
        
        
        /// <summary>
        /// Initializes default format entries with Name + Format pairs.
        /// </summary>
        private void InitializeDefaultEntries()
        {
            // General Number Cycle
            _generalNumberEntries = new List<NumberFormatEntry>
            {
                new NumberFormatEntry
                {
                    Name = "0 Dec Align",
                    Format = "_(#,##0_)_%;(#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Thsd. 0 Dec Align",
                    Format = "_(* #,##0,_)_%;_(* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Thsd. 1 Dec Align",
                    Format = "_(* #,##0,,_)_%;_(* (#,##0,,)_%;_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                }
            };

            // Currency Cycle — units / thousands / millions / billions with
            // the {SYM} placeholder, which ApplyNumberFormatEntry and
            // CycleCurrencyFormat substitute with the active currency's
            // token, followed by the symbol-less variants.
            _currencyEntries = BuildTemplateCurrencyEntries();

            // Percent Cycle
            _percentEntries = new List<NumberFormatEntry>
            {
                new NumberFormatEntry
                {
                    Name = "Percent Aligned Neg Pct",
                    Format = "_(#,##0.0%_);(#,##0.0%);_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Percent Unaligned",
                    Format = "#,##0.0%;(#,##0.0%);\"\u2013\";@",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "LIBOR +",
                    Format = "L+0_)_%;L-0_)_%;L+0_)_%",
                    AlignRight = true
                }
            };

            // Multiple Cycle
            _multipleEntries = new List<NumberFormatEntry>
            {
                new NumberFormatEntry
                {
                    Name = "Mult 1 Decimal Aligned Neg Pct",
                    Format = "_(0.0x_)_)_';_((0.0x)_'_';_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Mult 2 Decimal Aligned Neg Pct",
                    Format = "_(0.00x_)_)_';_((0.00x)_'_';_(\"\u2013\"_)_%;_(@_)_%",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Mult 1 Decimal Unaligned",
                    Format = "0.0x;(0.0x);\"\u2013\"",
                    AlignRight = true
                }
            };

            // Date Cycle
            _dateEntries = new List<NumberFormatEntry>
            {
                new NumberFormatEntry
                {
                    Name = "mm/dd/yyyy",
                    Format = "mm/dd/yyyy;@",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Date Year",
                    Format = "MMM-YY",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Date Actual Year",
                    Format = "MMM-YY \\A",
                    AlignRight = true
                },
                new NumberFormatEntry
                {
                    Name = "Date Estimated Year",
                    Format = "MMM-YY \\E",
                    AlignRight = true
                }
            };
        }

        /// <summary>
        /// Rebuilds the Format string lists (_generalNumberFormats, _currencyFormats, etc.)
        /// from the current Entry lists, so cycle methods use the latest values.
        /// </summary>
        private void RebuildFormatListsFromEntries()
        {
            // These string lists are snapshots. Any change to an entries list must be followed by
            // this call, or the cycle methods keep the old formats.
            _generalNumberFormats = _generalNumberEntries.Select(e => e.Format).ToList();
            _currencyFormats = _currencyEntries.Select(e => e.Format).ToList();
            _percentFormats = _percentEntries.Select(e => e.Format).ToList();
            _multipleFormats = _multipleEntries.Select(e => e.Format).ToList();
            _dateFormats = _dateEntries.Select(e => e.Format).ToList();
        }

        /// <summary>
        /// Shared builder for the canonical 7-entry currency-cycle template list.
        /// Called from <see cref="InitializeDefaultEntries"/> (startup) and from
        /// <see cref="LoadCyclesFromSettings"/> when the persisted list is missing
        /// or matches the legacy v1.0.x defaults (auto-upgrade path).
        /// </summary>
        private static List<NumberFormatEntry> BuildTemplateCurrencyEntries()
        {
            // S, T and M hold units, thousands and millions. Each trailing comma scales by 1000,
            // so 2,500,000 shows as 2,500 in T and 3 in M, with rounding.
            const string S = "_({SYM}#,##0_)_%;({SYM}#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%";
            const string T = "_({SYM}* #,##0,_)_%;_({SYM}* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%";
            const string M = "_({SYM}* #,##0,,_)_%;_({SYM}* (#,##0,,)_%;_(\"\u2013\"_)_%;_(@_)_%";

            return new List<NumberFormatEntry>
            {
                new NumberFormatEntry { Name = "Units (with symbol)",     Format = S, AlignRight = true },
                new NumberFormatEntry { Name = "Thousands (with symbol)", Format = T, AlignRight = true },
                new NumberFormatEntry { Name = "Millions (with symbol)",  Format = M, AlignRight = true },
                new NumberFormatEntry { Name = "Billions (with symbol)",  Format = "_({SYM}* #,##0,,,_)_%;_({SYM}* (#,##0,,,)_%;_(\"\u2013\"_)_%;_(@_)_%", AlignRight = true },
                new NumberFormatEntry { Name = "Units (no symbol)",       Format = "_(#,##0_)_%;(#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%", AlignRight = true },
                new NumberFormatEntry { Name = "Thousands (no symbol)",   Format = "_(* #,##0,_)_%;_(* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%", AlignRight = true },
                new NumberFormatEntry { Name = "Millions (no symbol)",    Format = "_(* #,##0,,_)_%;_(* (#,##0,,)_%;_(\"\u2013\"_)_%;_(@_)_%", AlignRight = true }
            };
        }

        /// <summary>
        /// The cell currency currently used when the Currency cycle applies its
        /// templates: its format token replaces the {SYM} placeholder.
        /// Defaults to "USD". Blank values are ignored; a new value is trimmed,
        /// stored and persisted to the Formats.ActiveCurrency setting.
        /// </summary>
        public string ActiveCurrency
        {
            get => _activeCurrency;
            set
            {
                // Blank values are ignored. The equality check ignores case, so "usd" after "USD"
                // is not stored and does not trigger a save.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                if (string.Equals(_activeCurrency, value, StringComparison.OrdinalIgnoreCase))
                    return; // no change

                // The value is stored trimmed but compared untrimmed, so " EUR" after "EUR" counts
                // as a change and triggers a save.
                _activeCurrency = value.Trim();

                // Auto-persist: every set writes to SettingsManager so the
                // change persists across Excel restarts without requiring a
                // 'Save' click in the Settings dialog.
                try
                {
                    Velrinex.Core.Settings.SettingsManager.Instance.SetString(
                        SettingsKeyActiveCurrency, _activeCurrency);
                    Velrinex.Core.Settings.SettingsManager.Instance.Save();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"Failed to persist active currency: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Read-only snapshot of the loaded currency catalog.
        /// </summary>
        public IReadOnlyList<Velrinex.Core.Models.CurrencyDefinition> Currencies => _currencies;

        /// <summary>
        /// Returns the Excel format-token for a given currency code. Falls
        /// back to the active currency's token, then to the "[$$]" USD
        /// symbol token if neither is known.
        /// </summary>
        public string GetCurrencyToken(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                // The currency code is matched ignoring case. A known code with an empty
                // FormatToken falls through to the active currency.
                var match = _currencies.FirstOrDefault(c =>
                    string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
                if (match != null && !string.IsNullOrEmpty(match.FormatToken))
                    return match.FormatToken;
            }
            // Resolve the active currency's token (fall through to "[$$]" if not found).
            var active = _currencies.FirstOrDefault(c =>
                string.Equals(c.Code, _activeCurrency, StringComparison.OrdinalIgnoreCase));
            if (active != null && !string.IsNullOrEmpty(active.FormatToken))
                return active.FormatToken;
            // This is the last fallback when neither the requested nor the active currency has a
            // usable token.
            return "[$$]";
        }

        /// <summary>
        /// Gets all cycles as a dictionary of cycle name → list of name-format entries.
        /// Used by the Settings dialog format management UI.
        /// </summary>
        public Dictionary<string, List<NumberFormatEntry>> GetAllCycles()
        {
            return new Dictionary<string, List<NumberFormatEntry>>
            {
                { GeneralNumberCycleName, new List<NumberFormatEntry>(_generalNumberEntries) },
                { CurrencyCycleName, new List<NumberFormatEntry>(_currencyEntries) },
                { PercentCycleName, new List<NumberFormatEntry>(_percentEntries) },
                { MultipleCycleName, new List<NumberFormatEntry>(_multipleEntries) },
                { DateCycleName, new List<NumberFormatEntry>(_dateEntries) }
            };
        }
        
        /// <summary>
        /// Sets all cycle entries from a dictionary (used by the Settings dialog).
        /// Rebuilds the Format string lists from entries.
        /// </summary>
        public void SetAllCycles(Dictionary<string, List<NumberFormatEntry>> cycles)
        {
            if (cycles == null)
                return;

            // Cycles missing from the dictionary keep their current entries. An empty list is
            // accepted here, and the cycle methods then throw into their catch.
            if (cycles.ContainsKey(GeneralNumberCycleName))
                _generalNumberEntries = new List<NumberFormatEntry>(cycles[GeneralNumberCycleName]);
            if (cycles.ContainsKey(CurrencyCycleName))
                _currencyEntries = new List<NumberFormatEntry>(cycles[CurrencyCycleName]);
            if (cycles.ContainsKey(PercentCycleName))
                _percentEntries = new List<NumberFormatEntry>(cycles[PercentCycleName]);
            if (cycles.ContainsKey(MultipleCycleName))
                _multipleEntries = new List<NumberFormatEntry>(cycles[MultipleCycleName]);
            if (cycles.ContainsKey(DateCycleName))
                _dateEntries = new List<NumberFormatEntry>(cycles[DateCycleName]);

            // Rebuild format string lists used by cycle methods
            RebuildFormatListsFromEntries();

            // Clear format cycle state when formats are updated
            _formatCycleState.Clear();
        }
        
        /// <summary>
        /// Saves all format cycles to SettingsManager.
        /// </summary>
        public void SaveCyclesToSettings(Velrinex.Core.Settings.SettingsManager settings)
        {
            if (settings == null)
                return;

            try
            {
                settings.SetString(SettingsKeyGeneralNumber, JsonConvert.SerializeObject(_generalNumberEntries));
                settings.SetString(SettingsKeyCurrency, JsonConvert.SerializeObject(_currencyEntries));
                settings.SetString(SettingsKeyPercent, JsonConvert.SerializeObject(_percentEntries));
                settings.SetString(SettingsKeyMultiple, JsonConvert.SerializeObject(_multipleEntries));
                settings.SetString(SettingsKeyDate, JsonConvert.SerializeObject(_dateEntries));
                // Save the runtime currency selection alongside the format
                // cycles so a single Save persists both halves of the
                // currency model.
                settings.SetString(SettingsKeyActiveCurrency, _activeCurrency);
                // Save the full currency catalog (with FormatTokens) so it
                // survives Excel restarts.
                settings.SetString(SettingsKeyCurrencies, JsonConvert.SerializeObject(_currencies));

                settings.Save();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving format cycles to settings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Loads format cycles from SettingsManager.
        /// </summary>
        public void LoadCyclesFromSettings(Velrinex.Core.Settings.SettingsManager settings)
        {
            if (settings == null)
                return;

            try
            {
                var jsonGeneral = settings.GetString(SettingsKeyGeneralNumber, "");
                var jsonCurrency = settings.GetString(SettingsKeyCurrency, "");
                var jsonPercent = settings.GetString(SettingsKeyPercent, "");
                var jsonMultiple = settings.GetString(SettingsKeyMultiple, "");
                var jsonDate = settings.GetString(SettingsKeyDate, "");
                var jsonActiveCurrency = settings.GetString(SettingsKeyActiveCurrency, "");
                var jsonCurrencies = settings.GetString(SettingsKeyCurrencies, "");

                // Load the full currency catalog.
                try
                {
                    if (!string.IsNullOrWhiteSpace(jsonCurrencies))
                    {
                        var loadedCurrencies = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Velrinex.Core.Models.CurrencyDefinition>>(jsonCurrencies);
                        if (loadedCurrencies != null && loadedCurrencies.Count > 0)
                        {
                            // An empty or unreadable catalog keeps the current catalog, which
                            // starts from Defaults().
                            _currencies = loadedCurrencies;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"Error loading currency catalog from settings: {ex.Message}");
                }

                // Reconcile the catalog with Defaults(): every built-in
                // currency takes its canonical FormatToken; currencies not
                // shipped by default keep their saved token.
                try
                {
                    var defaults = Velrinex.Core.Models.CurrencyDefinition.Defaults();
                    // Built-in codes always get their default FormatToken back on load. A token
                    // the user edits for a built-in code does not survive a restart.
                    foreach (var cur in _currencies)
                    {
                        var canonical = defaults.FirstOrDefault(d =>
                            string.Equals(d.Code, cur.Code, StringComparison.OrdinalIgnoreCase));
                        if (canonical != null && !string.IsNullOrEmpty(canonical.FormatToken))
                            cur.FormatToken = canonical.FormatToken;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[Velrinex] Error reconciling currency catalog with Defaults(): {ex.Message}");
                }

                // MIGRATION: use the template when nothing is saved or when the
                // saved list exactly matches the legacy v1.0.x defaults (8
                // strings). Anything else on disk gets loaded verbatim.
                var loadedCurrencyEntries = DeserializeCycleEntries(jsonCurrency);
                bool currencyNeedsUpgrade = false;
                if (loadedCurrencyEntries == null)
                {
                    // No setting at all — use the template (code default).
                    _currencyEntries = BuildTemplateCurrencyEntries();
                    currencyNeedsUpgrade = true;
                }
                else if (MatchesLegacyCurrencyDefaults(loadedCurrencyEntries))
                {
                    _currencyEntries = BuildTemplateCurrencyEntries();
                    currencyNeedsUpgrade = true;
                }
                else
                {
                    // Load whatever's in the setting verbatim.
                    _currencyEntries = loadedCurrencyEntries;
                }
                if (!string.IsNullOrWhiteSpace(jsonActiveCurrency))
                    _activeCurrency = jsonActiveCurrency.Trim();

                // First run defaults to USD (no settings yet)
                if (string.IsNullOrWhiteSpace(jsonActiveCurrency))
                    _activeCurrency = "USD";

                // Other cycles load verbatim (no migration logic); fall back to
                // built-in default per cycle if missing.
                _generalNumberEntries = DeserializeCycleEntries(jsonGeneral) ?? _generalNumberEntries;
                _percentEntries = DeserializeCycleEntries(jsonPercent) ?? _percentEntries;
                _multipleEntries = DeserializeCycleEntries(jsonMultiple) ?? _multipleEntries;
                _dateEntries = DeserializeCycleEntries(jsonDate) ?? _dateEntries;
                
                // Rebuild format string lists used by cycle methods
                RebuildFormatListsFromEntries();
                
                // Clear format cycle state when formats are loaded
                _formatCycleState.Clear();

                // Persist the migrated currency cycle + first-run ActiveCurrency
                // back to disk so subsequent loads skip the upgrade.
                if (currencyNeedsUpgrade || string.IsNullOrWhiteSpace(jsonActiveCurrency))
                {
                    try
                    {
                        settings.SetString(SettingsKeyCurrency, JsonConvert.SerializeObject(_currencyEntries));
                        settings.SetString(SettingsKeyActiveCurrency, _activeCurrency);
                        settings.SetString(SettingsKeyCurrencies, JsonConvert.SerializeObject(_currencies));
                        settings.Save();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error persisting migrated currency cycle: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading format cycles from settings: {ex.Message}");
                // Keep built-in defaults on error
            }
        }

        /// <summary>
        /// Exact-match test against the original v1.0.x Currency cycle template (8 entries).
        /// Used to decide whether to auto-replace the loaded list with BuildTemplateCurrencyEntries.
        /// </summary>
        private static readonly string[] LegacyCurrencyFormatsV10x = new[]
        {
            "_([$$]#,##0_)_%;([$$]#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%",                  // Units ($)
            "_(#,##0_)_%;(#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%",                            // Units (no sym)
            "_($* #,##0,_)_%;_($* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%",                  // Thsd ($)
            "_(* #,##0,_)_%;_(* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%",                    // Thsd (no sym)
            "_($* #,##0,,_)_%;_($* (#,##0,,)_%;_(\"\u2013\"_)_%;_(@_)_%",                // Mill ($)
            "_([$€-2]#,##0_)_%;([$€-2]#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%",               // Euro Units
            "_([$£-809]#,##0_)_%;([$£-809]#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%",           // GBP Units
            "_([$¥-2]#,##0_)_%;([$¥-2]#,##0)_%;_(\"\u2013\"_)_%;_(@_)_%"                 // Yen Units
        };

        private static bool MatchesLegacyCurrencyDefaults(List<NumberFormatEntry> entries)
        {
            // The count must be exactly 8 before any format is compared.
            if (entries == null || entries.Count != LegacyCurrencyFormatsV10x.Length)
                return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (!string.Equals(entries[i]?.Format, LegacyCurrencyFormatsV10x[i], StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Deserializes JSON to a list of NumberFormatEntry.
        /// </summary>
        private List<NumberFormatEntry> DeserializeCycleEntries(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var entries = JsonConvert.DeserializeObject<List<NumberFormatEntry>>(json);
                // An empty JSON array returns null, so the caller uses the defaults, not an empty
                // cycle that would throw.
                return (entries != null && entries.Count > 0) ? entries : null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error deserializing cycle entries: {ex.Message}");
                return null;
            }
        }
        
        #endregion

        #region New Format Cycling Methods

        /// <summary>
        /// Cycles binary (flag) number formats: 1/0 shown as Yes/No, On/Off, True/False
        /// </summary>
        public void CycleBinaryFormat(Range range)
        {
            if (range == null)
                return;

            try
            {
                string[] formats =
                {
                    "\"Yes\";\"Yes\";\"No\"",
                    "\"On\";\"On\";\"Off\"",
                    "\"True\";\"True\";\"False\""
                };
                string cycleKey = GetCycleKey(range) + "_bin";
                int index = GetNextCycleIndex(cycleKey, formats.Length);
                range.NumberFormat = formats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleBinaryFormat: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles ratio number formats: 2.5 shown as 2.5:1, 2.50:1, 1:2.5
        /// </summary>
        public void CycleRatioFormat(Range range)
        {
            if (range == null)
                return;

            try
            {
                string[] formats =
                {
                    "0.0\":1\"",
                    "0.00\":1\"",
                    "\"1:\"0.0"
                };
                string cycleKey = GetCycleKey(range) + "_ratio";
                int index = GetNextCycleIndex(cycleKey, formats.Length);
                range.NumberFormat = formats[index];
                UpdateCycleState(cycleKey, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleRatioFormat: {ex.Message}");
            }
        }

        /// <summary>
        /// Shifts the decimal point to the left (multiply by 10)
        /// </summary>
        public void ShiftDecimalLeft(Range range)
        {
            if (range == null)
                return;

            try
            {
                foreach (Range cell in range.Cells)
                {
                    double val = 0;
                    // The value is parsed from its string form in the current culture. Non-numeric
                    // text is skipped. Dates and formulas that yield numbers are rewritten as
                    // plain values.
                    if (cell.Value != null && double.TryParse(cell.Value.ToString(), out val))
                    {
                        // The value is multiplied by 10, so 1.5 becomes 15. This matches the
                        // summary's wording for "left".
                        cell.Value = val * 10;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ShiftDecimalLeft: {ex.Message}");
            }
        }

        /// <summary>
        /// Shifts the decimal point to the right (divide by 10)
        /// </summary>
        public void ShiftDecimalRight(Range range)
        {
            if (range == null)
                return;

            try
            {
                foreach (Range cell in range.Cells)
                {
                    double val = 0;
                    if (cell.Value != null && double.TryParse(cell.Value.ToString(), out val))
                    {
                        // The value is divided by 10, so 15 becomes 1.5.
                        cell.Value = val / 10;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ShiftDecimalRight: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggles font between blue hardcode and black formula
        /// </summary>
        public void ToggleBlueBlack(Range range, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (range == null)
                return;

            try
            {
                // Each cell turns black if it is currently blue, otherwise blue
                foreach (Range cell in range.Cells)
                {
                    // A range with mixed colors returns null for Font.Color, and the cast throws.
                    // Each cell is read on its own, so this does not happen here.
                    int currentColor = (int)cell.Font.Color;
                    
                    // Hardcoded colors: Classic Excel Blue (#0000FF)
                    int blueOle = HexToOleColor("#0000FF");
                    int blackOle = HexToOleColor("#000000");
                    
                    // Any color other than exact blue turns blue, so black, green and automatic
                    // all become blue.
                    if (currentColor == blueOle)
                    {
                        cell.Font.Color = (object)blackOle;
                    }
                    else
                    {
                        cell.Font.Color = (object)blueOle;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in ToggleBlueBlack: {ex.Message}");
            }
        }

        /// <summary>
        /// Cycles through border colors from the user-editable BorderColorCycle (Settings → Colors → Cycles).
        /// Applies the chosen color to all existing border edges.
        /// </summary>
        public void CycleBorderColor(Range range)
        {
            if (range == null)
                return;

            try
            {
                // The default border cycle always has entries, so the palette fallback below runs
                // only if that default becomes empty.
                var colors = LoadColorCycleFromSettings("Colors.ColorCycles.BorderColors");
                if (colors.Count == 0)
                {
                    // Fallback to palette if setting is empty
                    var palette = Globals.ThisAddIn.ColorPalette;
                    if (palette?.CurrentPalette?.Colors != null)
                    {
                        foreach (var namedColor in palette.CurrentPalette.Colors)
                            colors.Add(namedColor.Color);
                    }
                }
                if (colors.Count == 0) return;

                string cycleKey = GetCycleKey(range) + "_border";
                int currentIndex = GetNextCycleIndex(cycleKey, colors.Count);
                string hexColor = colors[currentIndex];
                // NOFILL sentinel = reset the border color to automatic
                bool clearColor = IsNoFillSentinel(hexColor);
                // The 0 is never applied. When clearColor is true the loops set ColorIndex instead
                // of Color.
                int oleColor = clearColor ? 0 : HexToOleColor(hexColor);

                // Apply the color to all borders
                XlBordersIndex[] borderIndices = {
                    XlBordersIndex.xlEdgeTop,
                    XlBordersIndex.xlEdgeBottom,
                    XlBordersIndex.xlEdgeLeft,
                    XlBordersIndex.xlEdgeRight
                };

                foreach (var borderIndex in borderIndices)
                {
                    try
                    {
                        Border border = range.Borders[borderIndex];
                        if (border.LineStyle != null &&
                            (int)border.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                        {
                            if (clearColor)
                                border.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                            else
                                border.Color = (object)oleColor;
                        }
                    }
                    catch
                    {
                        // Some borders might not be applicable, continue
                    }
                }

                // Also apply to inside borders if multiple cells
                try
                {
                    if (range.Cells.Count > 1)
                    {
                        XlBordersIndex[] insideIndices = {
                            XlBordersIndex.xlInsideHorizontal,
                            XlBordersIndex.xlInsideVertical
                        };

                        foreach (var borderIndex in insideIndices)
                        {
                            try
                            {
                                Border border = range.Borders[borderIndex];
                                if (border.LineStyle != null &&
                                    (int)border.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                                {
                                    if (clearColor)
                                        border.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                                    else
                                        border.Color = (object)oleColor;
                                }
                            }
                            catch
                            {
                                // Some borders might not be applicable
                            }
                        }
                    }
                }
                catch
                {
                    // Inside borders are optional
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleBorderColor: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies pinstripe cell shading (alternating rows/columns LightGray / White)
        /// </summary>
        public void CyclePinstripes(Range range)
        {
            if (range == null)
                return;

            try
            {
                string cycleKey = GetCycleKey(range) + "_pin";
                int currentIndex = GetNextCycleIndex(cycleKey, 3); // 0: Horizontal, 1: Vertical, 2: None

                int lightGrayOle = HexToOleColor("#F2F2F2");
                int whiteOle = HexToOleColor("#FFFFFF");

                // Stripes are counted from the range's first row and column. The first row is
                // always gray, whatever its row number on the sheet.
                int startRow = range.Row;
                int startCol = range.Column;

                switch (currentIndex)
                {
                    case 0: // Horizontal
                        foreach (Range r in range.Cells)
                        {
                            try
                            {
                                int rowOffset = r.Row - startRow;
                                r.Interior.Color = (object)(rowOffset % 2 == 0 ? lightGrayOle : whiteOle);
                            }
                            catch { }
                        }
                        break;

                    case 1: // Vertical
                        foreach (Range r in range.Cells)
                        {
                            try
                            {
                                int colOffset = r.Column - startCol;
                                r.Interior.Color = (object)(colOffset % 2 == 0 ? lightGrayOle : whiteOle);
                            }
                            catch { }
                        }
                        break;

                    case 2: // None
                        foreach (Range r in range.Cells)
                        {
                            try
                            {
                                r.Interior.ColorIndex = (int)XlColorIndex.xlColorIndexNone;
                            }
                            catch { }
                        }
                        break;
                }

                UpdateCycleState(cycleKey, currentIndex);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CyclePinstripes: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggles auto color on and back to automatic font color
        /// </summary>
        public void CycleAutoColor(Range range, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (range == null)
                return;

            try
            {
                string cycleKey = "autocolor_" + GetCycleKey(range);
                // This key has its own "autocolor_" prefix and is set directly, without
                // GetNextCycleIndex, so it alternates between 0 and 1.
                int currentIndex = _formatCycleState.ContainsKey(cycleKey) ? _formatCycleState[cycleKey] : 0;

                if (currentIndex == 0)
                {
                    // Apply auto color
                    ApplyAutoColor(range, palette);
                    // The state becomes 1 even if ApplyAutoColor failed inside, because it catches
                    // its own errors.
                    _formatCycleState[cycleKey] = 1;
                }
                else
                {
                    // Reset to automatic font color
                    foreach (Range cell in range.Cells)
                    {
                        cell.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    }
                    _formatCycleState[cycleKey] = 0;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CycleAutoColor: {ex.Message}");
            }
        }

        #endregion
    }
}
