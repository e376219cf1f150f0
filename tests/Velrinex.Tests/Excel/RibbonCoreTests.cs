/*
 * Checks the add-in's ribbon wiring, its licence gate, and that fills painted by a visualisation
 * are undone before a save. ExcelAddInHost hosts the add-in, and ModalDialogs answers any dialogs
 * it shows.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Velrinex.Core.Licensing;
using Velrinex.Excel;
using Xunit;

namespace Velrinex.Tests
{
    public class RibbonCoreTests
    {
        [Fact]
        public void Ribbon_EveryControlCallbackIsOnThisAddIn_AndFeaturesWaitForALicence()
        {
            using (var host = new ExcelAddInHost())
            {
                var xml = XDocument.Parse(host.AddIn.GetCustomUI("Microsoft.Excel.Workbook"));
                // Gathers every distinct callback name from the onAction, onLoad and get*
                // attributes anywhere in the ribbon XML.
                var callbacks = xml.Descendants()
                    .SelectMany(e => e.Attributes())
                    .Where(a => a.Name.LocalName == "onAction" || a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "onLoad")
                    .Select(a => a.Value)
                    .Distinct()
                    .ToList();

                Assert.True(callbacks.Count > 200);
                // Each name must resolve to a public instance method on ThisAddIn, since Office
                // binds ribbon callbacks by name.
                Assert.All(callbacks, name => Assert.NotNull(typeof(ThisAddIn).GetMethod(name, BindingFlags.Public | BindingFlags.Instance)));
                // With no licence, feature buttons are disabled and the licence button reads
                // "Activate".
                Assert.False(host.AddIn.Button_GetEnabled(null));
                Assert.Equal("Activate", host.AddIn.License_GetLabel(null));
            }
        }

        [Fact]
        public void SavingAWorkbook_FirstRestoresTheFillsAVisualizationPainted()
        {
            using (var host = new ExcelAddInHost())
            using (new ModalDialogs(f => null))
            {
                host.Sheet.Range["A1"].Value2 = 5.0;
                host.Sheet.Range["B1"].Formula = "=A1*2";
                host.Select("A1");
                host.AddIn.VizDependencyDirect_Click(null);
                // The dependency view paints a fill onto A1, whose value B1 uses.
                Assert.NotEqual(-4142, (int)host.Sheet.Range["A1"].Interior.ColorIndex);

                host.Workbook.SaveAs(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx"));

                Assert.Equal(-4142, (int)host.Sheet.Range["A1"].Interior.ColorIndex);
            }
        }

        [Fact]
        public void License_KeyIsRefusedWhenTheServerCannotBeReached()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form =>
            {
                // The answer types a key into the first text box, if the form has one, and presses
                // OK on every form.
                var keyBox = form.Controls.OfType<TextBox>().FirstOrDefault();
                if (keyBox != null)
                    keyBox.Text = "TEST-KEY-0000";
                return DialogResult.OK;
            }))
            {
                host.AddIn.License_Click(null);

                // Two forms show: the activation prompt, then the licence message reporting the
                // failed check; the add-in stays unlicensed.
                Assert.Equal(2, dialogs.Shown.Count);
                Assert.Contains("Activate Velrinex", dialogs.Shown[0]);
                Assert.Contains("Velrinex Licence", dialogs.Shown[1]);
                Assert.False(LicenseManager.Instance.IsLicensed);
                Assert.False(host.AddIn.Button_GetEnabled(null));
            }
        }
    }
}
