/*
 * Handles the ribbon's number-format, colour and AutoColor controls by reading the current
 * selection and passing it to the format-cycle service, swallowing any exception so no error
 * reaches Office. The palette colour menus are built from numbered items: each item's id ends in a
 * palette index, and the label, visibility, screentip, image and keytip callbacks look that index
 * up in the current palette. Picking a colour applies it, records the index in _lastColorIndex and
 * invalidates the family's main button. Office then asks that button again for its swatch and
 * supertip, which are built from the recorded index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Core.ColorPalette;
using Velrinex.Excel.Dialogs;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Number format cycles, colour cycles and the palette colour menus, and AutoColor.
    /// </summary>
    public partial class ExcelRibbon
    {
        /// <summary>
        /// Must match a key of FormatCycles.GetAllCycles(); if it is absent, the dictionary indexer
        /// throws and the catch in SetActiveCurrencyAndApply_Click ends the click silently.
        /// </summary>
        private const string CurrencyCycleName = "Currency Cycle";
        /// <summary>
        /// Stored currency formats hold this marker where the currency symbol goes; replacing it
        /// with a currency token gives the format Excel actually shows.
        /// </summary>
        private const string CurrencySymbolPlaceholder = "{SYM}";

        // Last colour picked per family ("Font", "Fill", "Border") as a palette index, which the
        // split-button mains apply again; RemoveColor means the last choice was the eraser.
        private const int RemoveColor = -1;
        /// <summary>
        /// Keys must be exactly the family strings PickColor and ColorFamily use, since reads go
        /// through the indexer. The initial 0 makes each main button apply the first palette colour
        /// until something is picked.
        /// </summary>
        private readonly Dictionary<string, int> _lastColorIndex = new Dictionary<string, int>
        {
            { "Font", 0 }, { "Fill", 0 }, { "Border", 0 }
        };

        /// <summary>
        /// Null when the add-in or its palette manager is not available.
        /// </summary>
        private static ColorPaletteManager Palette => Globals.ThisAddIn?.ColorPalette;

        /// <summary>
        /// Falls back to an empty list, so every PaletteColor lookup returns null and every colour
        /// menu item is hidden.
        /// </summary>
        private static List<NamedColor> PaletteColors => Palette?.CurrentPalette?.Colors ?? new List<NamedColor>();

        #region Number formats (J2)

        /// <summary>
        /// SelectedRange is null when a chart or shape is selected; it is handed to the service
        /// unchanged. Any failure is discarded without a message.
        /// </summary>
        public void NumberFormatCycle_Click(IRibbonControl control) { try { FormatCycles.CycleNumberFormat(SelectedRange); } catch (Exception) { } }

        public void CurrencyCycle_Click(IRibbonControl control) { try { FormatCycles.CycleCurrencyFormat(SelectedRange); } catch (Exception) { } }

        public void PercentCycle_Click(IRibbonControl control) { try { FormatCycles.CyclePercentFormat(SelectedRange); } catch (Exception) { } }

        public void MultipleCycle_Click(IRibbonControl control) { try { FormatCycles.CycleMultipleFormat(SelectedRange); } catch (Exception) { } }

        public void DateCycle_Click(IRibbonControl control) { try { FormatCycles.CycleDateFormat(SelectedRange); } catch (Exception) { } }

        public void BinaryCycle_Click(IRibbonControl control) { try { FormatCycles.CycleBinaryFormat(SelectedRange); } catch (Exception) { } }

        public void RatioCycle_Click(IRibbonControl control) { try { FormatCycles.CycleRatioFormat(SelectedRange); } catch (Exception) { } }

        public void IncreaseDecimals_Click(IRibbonControl control) { try { FormatCycles.IncreaseDecimals(SelectedRange); } catch (Exception) { } }

        public void DecreaseDecimals_Click(IRibbonControl control) { try { FormatCycles.DecreaseDecimals(SelectedRange); } catch (Exception) { } }

        public void ShiftDecimalLeft_Click(IRibbonControl control) { try { FormatCycles.ShiftDecimalLeft(SelectedRange); } catch (Exception) { } }

        public void ShiftDecimalRight_Click(IRibbonControl control) { try { FormatCycles.ShiftDecimalRight(SelectedRange); } catch (Exception) { } }

        /// <summary>
        /// Applies one entry of a number format cycle; the button's tag is "cycle name|index".
        /// </summary>
        public void ApplyNumberFormatEntry_Click(IRibbonControl control)
        {
            try
            {
                // Example: "Date Cycle|3" gives the cycle "Date Cycle" and index 3. LastIndexOf
                // lets the cycle name itself contain '|'. Because bar > 0 is required, a tag with
                // no bar or one starting with '|' does nothing, as does a non-numeric tail.
                string tag = control?.Tag ?? "";
                int bar = tag.LastIndexOf('|');
                if (bar > 0 && int.TryParse(tag.Substring(bar + 1), out int index))
                    FormatCycles.ApplyNumberFormatEntry(SelectedRange, tag.Substring(0, bar), index);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes the tagged currency the active one and applies the currency format again in it,
        /// keeping the currency cycle entry the selection already shows (else the first entry).
        /// </summary>
        public void SetActiveCurrencyAndApply_Click(IRibbonControl control)
        {
            try
            {
                // The tag is trimmed and compared to currency codes ignoring case; an unknown code
                // leaves everything as it was.
                var currency = FormatCycles.Currencies.FirstOrDefault(c =>
                    string.Equals(c.Code, control?.Tag?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (currency == null)
                    return;

                var range = SelectedRange;
                // The token must be read before ActiveCurrency changes below. Read afterwards, it
                // would be the new currency's token and no entry would match the selection.
                string oldToken = FormatCycles.GetCurrencyToken(FormatCycles.ActiveCurrency);
                // A NumberFormat that is not a string comes back as null here.
                string shown = range?.NumberFormat as string;
                // Finds which cycle entry, rendered in the old currency, equals what the selection
                // shows. FindIndex gives -1 on no match, which Math.Max turns into entry 0.
                // Example: a cell showing entry 2 in the old currency gets entry 2 in the new one.
                int index = FormatCycles.GetAllCycles()[CurrencyCycleName]
                    .FindIndex(e => e.Format?.Replace(CurrencySymbolPlaceholder, oldToken) == shown);

                FormatCycles.ActiveCurrency = currency.Code;
                FormatCycles.ApplyNumberFormatEntry(range, CurrencyCycleName, Math.Max(index, 0));
            }
            catch (Exception) { }
        }

        #endregion

        #region Colours (J3)

        public void FontColorCycle_Click(IRibbonControl control) { try { FormatCycles.CycleFontColor(SelectedRange); } catch (Exception) { } }

        public void FillColorCycle_Click(IRibbonControl control) { try { FormatCycles.CycleFillColor(SelectedRange); } catch (Exception) { } }

        public void BorderColorCycle_Click(IRibbonControl control) { try { FormatCycles.CycleBorderColor(SelectedRange); } catch (Exception) { } }

        /// <summary>
        /// The palette index comes from the trailing digits of the clicked item's id.
        /// </summary>
        public void FontColorPick_Click(IRibbonControl control) => PickColor("Font", ColorIndexFromId(control));

        public void FillColorPick_Click(IRibbonControl control) => PickColor("Fill", ColorIndexFromId(control));

        public void BorderColorPick_Click(IRibbonControl control) => PickColor("Border", ColorIndexFromId(control));

        public void FontColorRemove_Click(IRibbonControl control) => PickColor("Font", RemoveColor);

        public void FillColorRemove_Click(IRibbonControl control) => PickColor("Fill", RemoveColor);

        public void BorderColorRemove_Click(IRibbonControl control) => PickColor("Border", RemoveColor);

        /// <summary>
        /// Re-applies the family's remembered choice. If the palette no longer has that index,
        /// PickColor returns without changing anything.
        /// </summary>
        public void FontColorMain_Click(IRibbonControl control) => PickColor("Font", _lastColorIndex["Font"]);

        public void FillColorMain_Click(IRibbonControl control) => PickColor("Fill", _lastColorIndex["Fill"]);

        public void BorderColorMain_Click(IRibbonControl control) => PickColor("Border", _lastColorIndex["Border"]);

        /// <summary>
        /// Office calls these image callbacks again after PickColor invalidates the main control.
        /// </summary>
        public IPictureDisp FontColorImage_Get(IRibbonControl control) => Swatch(LastColorHex("Font"));

        public IPictureDisp FillColorImage_Get(IRibbonControl control) => Swatch(LastColorHex("Fill"));

        public IPictureDisp BorderColorImage_Get(IRibbonControl control) => Swatch(LastColorHex("Border"));

        /// <summary>
        /// The name of the palette colour a menu item stands for.
        /// </summary>
        public string ColorItem_GetLabel(IRibbonControl control)
        {
            // An index beyond the palette gives an empty label; such items are also hidden by
            // ColorItem_GetVisible.
            return PaletteColor(ColorIndexFromId(control))?.Name ?? "";
        }

        /// <summary>
        /// Shows only the items the current palette has colours for.
        /// </summary>
        public bool ColorItem_GetVisible(IRibbonControl control)
        {
            return PaletteColor(ColorIndexFromId(control)) != null;
        }

        /// <summary>
        /// The colour's name and hex value, or "No fill" for the NOFILL marker.
        /// </summary>
        public string ColorItem_GetScreentip(IRibbonControl control)
        {
            var color = PaletteColor(ColorIndexFromId(control));
            if (color == null)
                return "";
            // The NOFILL marker is a stored colour string, not a real hex value, so it gets a
            // readable tip instead.
            return FormatCycleService.IsNoFillSentinel(color.Color) ? $"{color.Name} (No fill)" : $"{color.Name} ({color.Color})";
        }

        /// <summary>
        /// A 16x16 swatch of the item's colour.
        /// </summary>
        public IPictureDisp ColorItem_GetImage(IRibbonControl control)
        {
            var color = PaletteColor(ColorIndexFromId(control));
            return color == null ? null : Swatch(color.Color);
        }

        /// <summary>
        /// Keytips 1-9, then A, B, C... in palette order.
        /// </summary>
        public string ColorItem_GetKeytip(IRibbonControl control)
        {
            int index = ColorIndexFromId(control);
            if (index < 0)
                return "";
            // Example: index 0 gives "1", 8 gives "9", 9 gives "A" and 11 gives "C".
            return index < 9 ? (index + 1).ToString() : ((char)('A' + index - 9)).ToString();
        }

        /// <summary>
        /// For the colour split-buttons: what a click on the main part applies.
        /// </summary>
        public string GetDynamicSupertip(IRibbonControl control)
        {
            // Example: "FillColorMain" gives "Fill"; ids matching none of the three families get
            // no supertip.
            string family = ColorFamily(control);
            if (family == null)
                return "";
            // Checked first because RemoveColor is -1, which has no palette entry and would
            // otherwise produce an empty tip.
            if (_lastColorIndex[family] == RemoveColor)
                return $"Removes the {family.ToLowerInvariant()} colour from the selection.";
            var color = PaletteColor(_lastColorIndex[family]);
            return color == null ? "" : $"Applies the last {family.ToLowerInvariant()} colour picked: {color.Name} ({color.Color}).";
        }

        public void BlueBlackToggle_Click(IRibbonControl control) { try { FormatCycles.ToggleBlueBlack(SelectedRange, Palette); } catch (Exception) { } }

        public void PinstripesCycle_Click(IRibbonControl control) { try { FormatCycles.CyclePinstripes(SelectedRange); } catch (Exception) { } }

        public void ChartColorCycle_Click(IRibbonControl control) { try { Charts.CycleChartColor(App?.ActiveChart); } catch (Exception) { } }

        /// <summary>
        /// Applies a palette colour (or removes the colour) for one family, and remembers it as
        /// the colour the family's main button applies next.
        /// </summary>
        private void PickColor(string family, int index)
        {
            try
            {
                // An index outside the palette returns before touching the selection or the
                // remembered index, so the main button keeps its previous colour.
                if (index != RemoveColor && PaletteColor(index) == null)
                    return;
                var range = SelectedRange;
                switch (family)
                {
                    case "Font":
                        if (index == RemoveColor) FormatCycles.RemoveFontColor(range);
                        else FormatCycles.ApplyFontColorByIndex(range, index);
                        break;
                    case "Fill":
                        if (index == RemoveColor) FormatCycles.RemoveFillColor(range);
                        else FormatCycles.ApplyFillColorByIndex(range, index);
                        break;
                    case "Border":
                        if (index == RemoveColor) FormatCycles.RemoveBorderColor(range);
                        else FormatCycles.ApplyBorderColorByIndex(range, index);
                        break;
                }
                // Only reached if the apply or remove call did not throw; a failed apply leaves
                // the remembered colour unchanged.
                _lastColorIndex[family] = index;
                // Builds ids such as "FontColorMain" so Office re-queries that button's image and
                // supertip.
                _ribbonUI?.InvalidateControl(family + "ColorMain");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The palette index in the control id's trailing digits ("FillColorItem12" gives 12), or -1.
        /// </summary>
        private static int ColorIndexFromId(IRibbonControl control)
        {
            // Example: "FillColorItem12" has length 15; the loop walks start back to 13, and
            // Substring(13) is "12". An id with no trailing digits leaves start at the length and
            // yields -1. So does a run of digits too long for int.TryParse.
            string id = control?.Id ?? "";
            int start = id.Length;
            while (start > 0 && char.IsDigit(id[start - 1]))
                start--;
            return start < id.Length && int.TryParse(id.Substring(start), out int index) ? index : -1;
        }

        /// <summary>
        /// "Font", "Fill" or "Border" from the control id's prefix, or null.
        /// </summary>
        private static string ColorFamily(IRibbonControl control)
        {
            string id = control?.Id ?? "";
            // The comparison is ordinal and case-sensitive, and the family must be followed by
            // "Color". Example: "BorderColorItem3" gives "Border".
            return new[] { "Font", "Fill", "Border" }.FirstOrDefault(f => id.StartsWith(f + "Color", StringComparison.Ordinal));
        }

        private static NamedColor PaletteColor(int index)
        {
            var colors = PaletteColors;
            // Bounds are checked against the live palette on every call, so lookups stay correct
            // after the palette changes size.
            return index >= 0 && index < colors.Count ? colors[index] : null;
        }

        private string LastColorHex(string family)
        {
            int index = _lastColorIndex[family];
            // The eraser maps to the NOFILL marker, which Swatch draws as a crossed white box. A
            // remembered index no longer in the palette yields null, which Swatch draws the same
            // way.
            return index == RemoveColor ? FormatCycleService.NoFillSentinel : PaletteColor(index)?.Color;
        }

        /// <summary>
        /// A 16x16 swatch with a grey frame; NOFILL (or no colour) is white with a red diagonal.
        /// </summary>
        private static IPictureDisp Swatch(string hex)
        {
            try
            {
                var bitmap = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(bitmap))
                {
                    if (string.IsNullOrEmpty(hex) || FormatCycleService.IsNoFillSentinel(hex))
                    {
                        g.Clear(Color.White);
                        // The diagonal runs from bottom-left to top-right inside the frame.
                        g.DrawLine(Pens.Red, 1, 14, 14, 1);
                    }
                    else
                    {
                        // HexToOleColor gives an OLE colour value, which ColorTranslator.FromOle
                        // turns back into a drawing Color.
                        g.Clear(ColorTranslator.FromOle(FormatCycleService.HexToOleColor(hex)));
                    }
                    // Drawn after the fill so the frame sits on top; a 15x15 rectangle from 0,0
                    // covers pixels 0 through 15, the full bitmap edge.
                    g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
                }
                return PictureDispHelper.GetIPictureDisp(bitmap);
            }
            catch (Exception)
            {
                // Any drawing or conversion failure yields no image rather than an exception in
                // the Office callback.
                return null;
            }
        }

        #endregion

        #region AutoColor (J4)

        public void AutoColor_Click(IRibbonControl control) { try { FormatCycles.ApplyAutoColor(SelectedRange, Palette); } catch (Exception) { } }

        /// <summary>
        /// Does exactly what AutoColor_Click does, on the same selection.
        /// </summary>
        public void AutoColorSelection_Click(IRibbonControl control) { try { FormatCycles.ApplyAutoColor(SelectedRange, Palette); } catch (Exception) { } }

        /// <summary>
        /// The cast yields null when the active sheet is a chart sheet rather than a worksheet.
        /// </summary>
        public void AutoColorSheet_Click(IRibbonControl control) { try { FormatCycles.ApplyAutoColorToSheet(App?.ActiveSheet as Excel.Worksheet, Palette); } catch (Exception) { } }

        public void AutoColorWorkbook_Click(IRibbonControl control) { try { FormatCycles.ApplyAutoColorToWorkbook(App?.ActiveWorkbook, Palette); } catch (Exception) { } }

        public void AutoColorCycle_Click(IRibbonControl control) { try { FormatCycles.CycleAutoColor(SelectedRange, Palette); } catch (Exception) { } }

        /// <summary>
        /// Opens the AutoColor settings (colour per cell type and the behaviour switches).
        /// </summary>
        public void AutoColorSettings_Click(IRibbonControl control)
        {
            try
            {
                // The using block disposes the dialog once its modal ShowDialog call returns.
                using (var dialog = new AutoColorSettingsDialog())
                {
                    dialog.ShowDialog();
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
