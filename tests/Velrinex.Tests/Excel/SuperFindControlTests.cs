/*
 * Exercises the find control against a live Excel workbook by typing a term, clicking find and
 * reading the results list back as sheet, cell and match type.
 */
using System.Linq;
using System.Windows.Forms;
using Velrinex.Excel.Controls;
using Velrinex.Excel.Services;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class SuperFindControlTests
    {
        [Fact]
        public void Find_ListsTextMatchesOfTheWorkbook()
        {
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet first = wb.Sheets[1];
            first.Range["A1"].Value = "Revenue";
            // B2 evaluates to "Revenue revenue", yet only one row for it is expected, and that row
            // is typed Formula.
            first.Range["B2"].Formula = "=A1&\" revenue\"";
            Excel.Worksheet second = wb.Sheets.Add(After: first);
            second.Name = "Plan";
            second.Range["D4"].Value = "cost";
            first.Activate();

            using (var control = new SuperFindControl())
            {
                // The service must be given to the control before the find button is clicked.
                control.Initialize(new SuperFindService(app));
                control.Controls["searchBox"].Text = "revenue";
                ((Button)control.Controls["findButton"]).PerformClick();

                // Each row is joined from the first three sub-items and kept in list order.
                var rows = ((ListView)control.Controls["resultsList"]).Items.Cast<ListViewItem>()
                    .Select(i => i.SubItems[0].Text + "!" + i.SubItems[1].Text + ":" + i.SubItems[2].Text).ToArray();
                Assert.Equal(new[] { "Sheet1!A1:Value", "Sheet1!B2:Formula" }, rows);
            }
        }
    }
}
