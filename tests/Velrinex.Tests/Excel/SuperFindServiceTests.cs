/*
 * Checks the Excel search service on a real two-sheet workbook. A shared builder fills cells with
 * text, a number, a formula and a comment. The tests then search by value, formula and comment
 * text, either across all sheets or only on the active one.
 */
using System.Linq;
using Velrinex.Excel.Services;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class SuperFindServiceTests
    {
        private static Excel.Application WorkbookWithTwoSheets()
        {
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet first = wb.Sheets[1];
            first.Range["A1"].Value = "Revenue";
            // A2 is numeric, so the SUM in B2 gives 120, and only its formula text mentions SUM.
            first.Range["A2"].Value = 120.0;
            first.Range["B2"].Formula = "=SUM(A1:A2)";
            first.Range["C3"].AddComment("check revenue source");
            Excel.Worksheet second = wb.Sheets.Add(After: first);
            second.Name = "Plan";
            second.Range["D4"].Value = "revenue growth";
            // Sheet1 is made active again because adding Plan leaves the new sheet active, and the
            // active-sheet searches rely on Sheet1.
            first.Activate();
            return app;
        }

        [Fact]
        public void Search_Values_FindsMatchesOnEverySheetIgnoringCase()
        {
            var service = new SuperFindService(WorkbookWithTwoSheets());

            var results = service.Search("revenue", "Values");

            // Lowercase "revenue" must match "Revenue" in A1, and the Sheet1 result must come
            // before the Plan one.
            Assert.Equal(new[] { "Sheet1!A1", "Plan!D4" }, results.Select(r => r.SheetName + "!" + r.CellAddress).ToArray());
            Assert.All(results, r => Assert.Equal("Value", r.MatchType));
        }

        [Fact]
        public void Search_ActiveSheetOnly_FindsFormulasAndComments()
        {
            var service = new SuperFindService(WorkbookWithTwoSheets());

            // With useRegex false, "SUM(" is taken literally, so its open parenthesis needs no
            // escaping.
            var formulas = service.Search("SUM(", "Formulas", useRegex: false, allSheets: false);
            var comments = service.Search("revenue", "Comments", useRegex: false, allSheets: false);

            var formula = Assert.Single(formulas);
            Assert.Equal("B2", formula.CellAddress);
            Assert.Equal("=SUM(A1:A2)", formula.CellFormula);
            var comment = Assert.Single(comments);
            Assert.Equal("C3", comment.CellAddress);
            Assert.Equal("Comment", comment.MatchType);
        }
    }
}
