/*
 * Checks how FormulaAuditService.ParseFormulaReferences finds cell references in formula text.
 * Each result is flattened to an optional "ext:", an optional "Sheet!" and the address, so a whole
 * list compares in one assertion.
 */
using System.Linq;
using Velrinex.Excel.Services;
using Xunit;

namespace Velrinex.Tests
{
    public class FormulaAuditServiceTests
    {
        private static string[] Parse(string formula)
        {
            return FormulaAuditService.ParseFormulaReferences(formula, false)
                .Select(r => (r.IsExternal ? "ext:" : "") + (r.SheetName == null ? "" : r.SheetName + "!") + r.Address)
                .ToArray();
        }

        [Fact]
        public void ParseFormulaReferences_FindsSheetAndBookQualifiedRefs()
        {
            Assert.Equal(new[] { "A1:B5", "$C$3", "Data!D4" }, Parse("=SUM(A1:B5)+$C$3*Data!D4"));
            Assert.Equal(new[] { "My Sheet!A1", "It's!B2:C3" }, Parse("='My Sheet'!A1+'It''s'!B2:C3"));
            // A book-qualified reference keeps only its sheet name and is flagged external,
            // whether it is written bare or quoted with a path.
            Assert.Equal(new[] { "ext:Sheet1!A1", "ext:Data!$B$2" }, Parse("=[Book.xlsx]Sheet1!A1+'C:\\x\\[Book 2.xlsx]Data'!$B$2"));
            Assert.Equal(new[] { "A:A", "Data!$1:$3" }, Parse("=SUM(A:A)+SUM(Data!$1:$3)"));
        }

        [Fact]
        public void ParseFormulaReferences_IgnoresStringsFunctionsAndNames()
        {
            Assert.Equal(new[] { "C3" }, Parse("=\"A1 and 'B'!B2\"&C3"));
            // Only A2 counts. LOG10 is a function, ABCD1 and XFE1 lie past the last column XFD,
            // and names, table columns and 1E5 are not references.
            Assert.Equal(new[] { "A2" }, Parse("=LOG10(A2)+Rate_1+ABCD1+XFE1+Table1[B2]+1E5"));
        }

        [Fact]
        public void ParseFormulaReferences_ExpandsRangesOnlyWhenAsked()
        {
            var cells = FormulaAuditService.ParseFormulaReferences("=Data!B2:A1", true).ToList();

            // The reversed range B2:A1 is normalised and expanded row by row.
            Assert.Equal(new[] { "A1", "B1", "A2", "B2" }, cells.Select(r => r.Address));
            Assert.All(cells, r => Assert.Equal("Data", r.SheetName));
        }
    }
}
