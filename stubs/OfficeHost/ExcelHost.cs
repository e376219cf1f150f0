// Stand-in host (host code, not project code): the Excel side of the host — documents, selection, dump — over the Excel stand-in.
using System;
using System.Globalization;
using System.IO;
using Microsoft.Office.Core;

namespace Microsoft.Office.Host
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>Excel with the Velrinex Excel add-in.</summary>
    internal sealed class ExcelHost : HostedApplication
    {
        private readonly Excel.Application _excel = new Excel.Application();

        public override string AddInAssembly => "Velrinex.Excel.dll";
        public override string ProgId => "Velrinex.Excel.ThisAddIn";
        public override string RibbonId => "Microsoft.Excel.Workbook";
        public override object Application => _excel;
        public override object Context => _excel.ActiveWindow;

        public override void Open(string file) => _excel.Workbooks.Open(file);

        public override void New() => _excel.Workbooks.Add();

        /// <summary>"B2:C4" on the active sheet, or "Sheet2!A1" (activates Sheet2).</summary>
        public override void Select(string reference)
        {
            int bang = reference.LastIndexOf('!');
            Excel.Worksheet sheet = bang < 0 ? (Excel.Worksheet)_excel.ActiveSheet
                : (Excel.Worksheet)_excel.ActiveWorkbook.Worksheets[reference.Substring(0, bang).Trim('\'')];
            sheet.Activate();
            sheet.Range[reference.Substring(bang + 1)].Select();
        }

        /// <summary>Each sheet's non-empty cells (address, value, formula, number format), its charts and shapes; the status bar.</summary>
        public override void Dump(TextWriter output)
        {
            foreach (Excel.Worksheet sheet in _excel.ActiveWorkbook.Worksheets)
            {
                output.WriteLine("sheet " + sheet.Name);
                foreach (Excel.Range cell in sheet.UsedRange.Cells)
                {
                    object value = cell.Value2;
                    string formula = cell.HasFormula == true ? (string)cell.Formula : null;
                    if (value == null && formula == null) continue;
                    string format = Convert.ToString(cell.NumberFormat, CultureInfo.InvariantCulture);
                    output.WriteLine("  {0} {1}{2}{3}", cell.Address[false, false], Show(cell, value),
                        formula == null ? "" : " " + formula, format == "General" ? "" : " [" + format + "]");
                }
                foreach (Excel.Shape shape in sheet.Shapes)
                {
                    if (shape.Type == MsoShapeType.msoChart)
                    {
                        Excel.Chart chart = sheet.ChartObjects(shape.Name).Chart;
                        output.WriteLine("  chart {0} {1}, {2} series{3}", shape.Name, chart.ChartType, chart.SeriesCollection().Count,
                            chart.HasTitle ? ", title \"" + chart.ChartTitle.Text + "\"" : "");
                    }
                    else
                    {
                        output.WriteLine("  shape {0} {1} at {2},{3} {4}x{5}", shape.Name, shape.Type, shape.Left, shape.Top, shape.Width, shape.Height);
                    }
                }
            }
            object status = _excel.StatusBar;
            output.WriteLine("status bar: " + (status is bool ? "(Excel's own)" : Convert.ToString(status, CultureInfo.InvariantCulture)));
        }

        private static string Show(Excel.Range cell, object value)
        {
            switch (value)
            {
                case string s: return "\"" + s + "\"";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case int _: return (string)cell.Text;
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public override void Save(string file) => _excel.ActiveWorkbook.SaveAs(file);

        public override void Quit() => _excel.Quit();
    }
}
