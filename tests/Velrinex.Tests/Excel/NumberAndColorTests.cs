/*
 * Drives the Excel add-in through ExcelAddInHost to check number-format cycles, palette colour
 * menus, auto-colouring by cell kind, currency switching and the auto-colour settings dialog. Each
 * test selects cells and calls a ribbon callback directly with a small IRibbonControl carrying an
 * Id and an optional Tag. It then reads the cell's NumberFormat, Color or ColorIndex back. Some
 * tests also change SettingsManager.Instance, which outlives the host, and put back what they
 * changed.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Velrinex.Core.ColorPalette;
using Velrinex.Core.Settings;
using Xunit;

namespace Velrinex.Tests
{
    public class NumberAndColorTests
    {
        /// <summary>
        /// OLE colours are stored as 0x00BBGGRR, so blue is 0xFF0000 and red is 0x0000FF; green
        /// 0x008000 reads the same either way.
        /// </summary>
        private const double BlueOle = 0xFF0000, GreenOle = 0x008000, RedOle = 0x0000FF;
        /// <summary>
        /// These are Excel's ColorIndex values for no fill and for automatic colour.
        /// </summary>
        private const int ColorIndexNone = -4142, ColorIndexAutomatic = -4105;

        /// <summary>
        /// A minimal ribbon control: callbacks read its Id, and some also read its Tag; Context is
        /// always null.
        /// </summary>
        private sealed class Control : IRibbonControl
        {
            public Control(string id, string tag = null) { Id = id; Tag = tag; }
            public string Id { get; }
            public object Context => null;
            public string Tag { get; }
        }

        [Fact]
        public void J2_NumberFormatCycles_StepThroughTheirFormats()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Select("A1");
                // Two clicks on A1 reach the cycle's thousands format. Its trailing comma divides
                // the shown value by 1,000, and zero shows as a dash.
                host.AddIn.NumberFormatCycle_Click(null);
                host.AddIn.NumberFormatCycle_Click(null);
                host.Select("B1");
                host.AddIn.BinaryCycle_Click(null);
                host.Select("C1");
                host.AddIn.RatioCycle_Click(null);
                host.AddIn.RatioCycle_Click(null);

                Assert.Equal("_(* #,##0,_)_%;_(* (#,##0,)_%;_(\"\u2013\"_)_%;_(@_)_%", (string)host.Sheet.Range["A1"].NumberFormat);
                Assert.Equal("\"Yes\";\"Yes\";\"No\"", (string)host.Sheet.Range["B1"].NumberFormat);
                Assert.Equal("0.00\":1\"", (string)host.Sheet.Range["C1"].NumberFormat);
            }
        }

        [Fact]
        public void J3_PickedColour_IsAppliedAndRepeatedByTheMainButton()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Select("A1");
                // Palette positions count from 0, so FillColorItem1 is Blue; the main button then
                // reapplies that colour to B1.
                host.AddIn.FillColorPick_Click(new Control("FillColorItem1"));
                host.Select("B1");
                host.AddIn.FillColorMain_Click(null);

                Assert.Equal(BlueOle, (double)host.Sheet.Range["A1"].Interior.Color);
                Assert.Equal(BlueOle, (double)host.Sheet.Range["B1"].Interior.Color);
                // The tooltip gives the colour as RGB hex, while the cell holds the OLE value.
                Assert.Equal("Applies the last fill colour picked: Blue (#0000FF).", host.AddIn.GetDynamicSupertip(new Control("FillColorMain")));
                var swatch = (System.Drawing.Bitmap)((Microsoft.Office.StandInPicture)host.AddIn.FillColorImage_Get(new Control("FillColorMain"))).Image;
                // The button image is a bitmap swatch filled with the picked colour, checked here
                // at pixel (8,8).
                Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255).ToArgb(), swatch.GetPixel(8, 8).ToArgb());
            }
        }

        [Fact]
        public void J4_AutoColor_ColoursInputsFormulasAndLinks()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Value = 5.0;
                host.Sheet.Range["A2"].Formula = "=A1*2";
                host.Sheet.Range["A3"].Formula = "=Sheet2!A1";
                host.Select("A1:A3");
                // A constant is an input (blue), a same-sheet formula stays black (0), and a
                // reference to Sheet2 counts as a link (green).
                host.AddIn.AutoColor_Click(null);

                Assert.Equal(BlueOle, (double)host.Sheet.Range["A1"].Font.Color);
                Assert.Equal(0.0, (double)host.Sheet.Range["A2"].Font.Color);
                Assert.Equal(GreenOle, (double)host.Sheet.Range["A3"].Font.Color);
            }
        }

        [Fact]
        public void ColourMenuItems_TakeTheirIndexFromAllTrailingDigits()
        {
            using (var host = new ExcelAddInHost())
            {
                // The default palette has 7 colours: Black, Blue, Green, Red, Purple, Orange, White.
                Assert.Equal("Red", host.AddIn.ColorItem_GetLabel(new Control("BorderColorItem3")));
                Assert.True(host.AddIn.ColorItem_GetVisible(new Control("FontColorItem6")));
                // The index is the whole trailing number, so FontColorItem10 means 10, which is
                // past the seven entries, and the item is hidden; a null control is hidden too.
                Assert.False(host.AddIn.ColorItem_GetVisible(new Control("FontColorItem10")));
                Assert.False(host.AddIn.ColorItem_GetVisible(null));
                Assert.Equal("Red (#FF0000)", host.AddIn.ColorItem_GetScreentip(new Control("FillColorItem3")));

                host.Select("A1");
                // Picking the out-of-range item sets the font to automatic rather than keeping the
                // old colour; item 3 then gives red.
                host.AddIn.FontColorPick_Click(new Control("FontColorItem10"));
                Assert.Equal(ColorIndexAutomatic, (int)host.Sheet.Range["A1"].Font.ColorIndex);
                host.AddIn.FontColorPick_Click(new Control("FontColorItem3"));
                Assert.Equal(RedOle, (double)host.Sheet.Range["A1"].Font.Color);
            }
        }

        [Fact]
        public void NoFill_ClearsTheColour_AndRemoveMakesTheMainButtonAnEraser()
        {
            using (var host = new ExcelAddInHost())
            {
                // The appended NOFILL entry becomes the eighth colour, FillColorItem7; picking it
                // after Blue clears the fill to no colour.
                host.AddIn.ColorPalette.CurrentPalette.Colors.Add(new NamedColor { Name = "None", Color = "NOFILL" });
                host.Select("A1");
                host.AddIn.FillColorPick_Click(new Control("FillColorItem1"));
                host.AddIn.FillColorPick_Click(new Control("FillColorItem7"));
                Assert.Equal(ColorIndexNone, (int)host.Sheet.Range["A1"].Interior.ColorIndex);
                Assert.Equal("None (No fill)", host.AddIn.ColorItem_GetScreentip(new Control("FillColorItem7")));

                host.AddIn.FontColorPick_Click(new Control("FontColorItem1"));
                // After a pick, Remove switches the main button to clearing. B1's blue font
                // therefore goes back to automatic, and the supertip says so.
                host.AddIn.FontColorRemove_Click(null);
                host.Select("B1");
                host.Sheet.Range["B1"].Font.Color = BlueOle;
                host.AddIn.FontColorMain_Click(null);
                Assert.Equal(ColorIndexAutomatic, (int)host.Sheet.Range["B1"].Font.ColorIndex);
                Assert.Equal("Removes the font colour from the selection.", host.AddIn.GetDynamicSupertip(new Control("FontColorMain")));
            }
        }

        [Fact]
        public void CurrencyTag_SwitchesTheCurrencyAndKeepsTheScale_UnknownTagIsIgnored()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Select("A1");
                // The tag is a cycle name and a step joined by "|". This step is the millions
                // format, where two trailing commas divide by 1,000,000.
                host.AddIn.ApplyNumberFormatEntry_Click(new Control("ApplyNumberFormatEntry", "Currency Cycle|2"));
                string millions = (string)host.Sheet.Range["A1"].NumberFormat;
                Assert.Contains("[$$-409]* #,##0,,_)", millions);

                // An unknown currency code leaves the format unchanged.
                host.AddIn.SetActiveCurrencyAndApply_Click(new Control("SetActiveCurrencyAndApply", "XYZ"));
                Assert.Equal(millions, (string)host.Sheet.Range["A1"].NumberFormat);

                // The code is matched without regard to case and stored upper-case. Only the
                // currency token changes, so the scale stays.
                host.AddIn.SetActiveCurrencyAndApply_Click(new Control("SetActiveCurrencyAndApply", "eur"));
                Assert.Equal(millions.Replace("[$$-409]", "[$€-2]"), (string)host.Sheet.Range["A1"].NumberFormat);
                Assert.Equal("EUR", SettingsManager.Instance.GetString("Formats.ActiveCurrency", ""));

                // Setting USD back keeps EUR from reaching later tests through the shared
                // settings.
                host.AddIn.SetActiveCurrencyAndApply_Click(new Control("SetActiveCurrencyAndApply", "USD"));
            }
        }

        [Fact]
        public void AutoColorSettings_SaveTheStringsAutoColorReads()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form =>
            {
                // The dialog answer sets the input colour button to red and unticks Dates before
                // pressing OK.
                form.Controls.OfType<Button>().First(b => b.Name == "HardcodedInput").BackColor = System.Drawing.Color.Red;
                form.Controls.OfType<CheckBox>().First(c => c.Text.StartsWith("Dates")).Checked = false;
                return DialogResult.OK;
            }))
            {
                host.AddIn.AutoColorSettings_Click(null);

                var settings = SettingsManager.Instance;
                Assert.Equal("#FF0000", settings.GetString("Colors.AutoColor.HardcodedInput.FontColor", ""));
                Assert.Equal("false", settings.GetString("Colors.AutoColor.Behavior.Dates", ""));
                // OnEntry, which the answer leaves alone, is stored as "false" too.
                Assert.Equal("false", settings.GetString("Colors.AutoColor.Behavior.OnEntry", ""));

                // A date is no longer an input once Dates is off; a number takes the new colour.
                host.Sheet.Range["A1"].Value = 5.0;
                host.Sheet.Range["A2"].Value = new System.DateTime(2026, 1, 2);
                host.Select("A1:A2");
                host.AddIn.AutoColorSelection_Click(null);
                Assert.Equal(RedOle, (double)host.Sheet.Range["A1"].Font.Color);
                Assert.NotEqual(RedOle, (double)host.Sheet.Range["A2"].Font.Color);

                // Blanks the two changed keys and saves, so the stored settings do not carry into
                // later runs.
                settings.SetString("Colors.AutoColor.HardcodedInput.FontColor", "");
                settings.SetString("Colors.AutoColor.Behavior.Dates", "");
                settings.Save();
            }
        }
    }
}
