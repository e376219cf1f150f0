/*
 * Lists five kinds of worksheet object in Excel through COM interop: data tables, conditionally
 * formatted cells, visible cells under an AutoFilter, query tables and cells that chart series
 * draw from. It adds one FindResult per item to a list the caller passes in. No method compares
 * anything against a search term, so every item of its kind is reported, labelled by MatchType.
 * Each level of every loop has its own empty catch, so an object that throws is skipped and the
 * loop goes on. If the outer enumeration fails, that method adds nothing more for the sheet.
 */
using ExcelObjects = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        /// <summary>
        /// Reports each table once, at its top-left cell, with the table name as the value and not
        /// the cells' contents.
        /// </summary>
        private void SearchListObjects(ExcelObjects.Worksheet ws, List<FindResult> results)
        {
            try
            {
                foreach (ExcelObjects.ListObject table in ws.ListObjects)
                {
                    try
                    {
                        string tableName = table.Name ?? "Table";
                        // "A1" is the fallback when the table's range is missing or reading its
                        // address throws. Address[false, false] gives a relative address such as
                        // "B3" rather than "$B$3".
                        string firstCellAddress = "A1";
                        
                        try
                        {
                            firstCellAddress = table.Range?.Cells[1, 1]?.Address[false, false] ?? "A1";
                        }
                        catch { }
                        
                        // ListRows counts the table's data rows, excluding the header. If reading
                        // it throws, the inner catch skips the whole table.
                        results.Add(new FindResult
                        {
                            SheetName = ws.Name,
                            CellAddress = firstCellAddress,
                            CellValue = tableName,
                            MatchType = "Data Table",
                            Context = $"Table: {tableName} ({table.ListRows.Count} rows)"
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void SearchConditionalFormatting(ExcelObjects.Worksheet ws, List<FindResult> results)
        {
            try
            {
                // Every cell of the used range is visited one at a time, and each check is a
                // separate COM call.
                var usedRange = ws.UsedRange;
                if (usedRange == null) return;
                
                foreach (ExcelObjects.Range cell in usedRange.Cells)
                {
                    try
                    {
                        // Any cell with at least one rule is reported. A rule that covers a block
                        // of cells therefore gives one result per cell in that block.
                        if (cell.FormatConditions.Count > 0)
                        {
                            results.Add(new FindResult
                            {
                                SheetName = ws.Name,
                                CellAddress = cell.Address[false, false],
                                CellValue = cell.Value?.ToString(),
                                MatchType = "Conditional Format",
                                Context = $"{cell.FormatConditions.Count} rule(s)"
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void SearchFilteredData(ExcelObjects.Worksheet ws, List<FindResult> results)
        {
            try
            {
                // AutoFilter is null when the sheet has no filter, and then nothing is reported.
                if (ws.AutoFilter == null) return;
                
                var filterRange = ws.AutoFilter.Range;
                if (filterRange == null) return;
                
                try
                {
                    // SpecialCells raises an error when no cells match, for example when the
                    // filter hides every row. That case lands in the catch below and adds nothing.
                    // The filter range includes its header row, so visible header cells are
                    // reported too.
                    var visibleCells = filterRange.SpecialCells(ExcelObjects.XlCellType.xlCellTypeVisible);
                    if (visibleCells?.Areas != null)
                    {
                        // Visible cells can form several separate blocks. For example, rows 1–3
                        // and 6–8 visible with 4–5 hidden give two areas, and each is walked cell
                        // by cell.
                        foreach (ExcelObjects.Range area in visibleCells.Areas)
                        {
                            foreach (ExcelObjects.Range cell in area.Cells)
                            {
                                try
                                {
                                    results.Add(new FindResult
                                    {
                                        SheetName = ws.Name,
                                        CellAddress = cell.Address[false, false],
                                        CellValue = cell.Value?.ToString(),
                                        MatchType = "Filtered Data",
                                        Context = "Visible (filtered)"
                                    });
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        private void SearchQueryTables(ExcelObjects.Worksheet ws, List<FindResult> results)
        {
            try
            {
                foreach (ExcelObjects.QueryTable qt in ws.QueryTables)
                {
                    try
                    {
                        string qtName = qt.Name ?? "QueryTable";
                        string firstCellAddress = "A1";
                        
                        try
                        {
                            // The address comes from the first cell of ResultRange, with the same
                            // "A1" fallback used for tables.
                            firstCellAddress = qt.ResultRange?.Cells[1, 1]?.Address[false, false] ?? "A1";
                        }
                        catch { }
                        
                        // A null connection becomes an empty string before being passed to
                        // Truncate with a limit of 40.
                        results.Add(new FindResult
                        {
                            SheetName = ws.Name,
                            CellAddress = firstCellAddress,
                            CellValue = qtName,
                            MatchType = "Query Table",
                            Context = $"Query: {Truncate(qt.Connection ?? "", 40)}"
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void SearchChartSeriesData(ExcelObjects.Worksheet ws, List<FindResult> results)
        {
            try
            {
                foreach (ExcelObjects.ChartObject chartObj in ws.ChartObjects())
                {
                    try
                    {
                        var chart = chartObj.Chart;
                        var chartName = chartObj.Name ?? "Chart";
                        
                        // SeriesCollection() is cast before the loop so that its items can be
                        // enumerated as Series.
                        foreach (ExcelObjects.Series series in (ExcelObjects.SeriesCollection)chart.SeriesCollection())
                        {
                            try
                            {
                                string formula = series.Formula;
                                if (string.IsNullOrEmpty(formula)) continue;
                                
                                // The pattern matches a sheet-qualified reference: an optional
                                // quote, sheet-name text containing no quote, comma or "!", an
                                // optional quote, then "!". After that comes a cell reference with
                                // optional "$" signs and an optional ":" second cell. For example,
                                // in ",Sheet1!$A$2:$A$5," it picks out "Sheet1!$A$2:$A$5".
                                var refMatches = Regex.Matches(formula, @"'?[^',!]*'?!\$?[A-Z]+\$?\d+(?::\$?[A-Z]+\$?\d+)?");
                                foreach (Match match in refMatches)
                                {
                                    try
                                    {
                                        // Application.Range resolves the sheet-qualified text, so
                                        // the cells can be on a different sheet from ws. Matched
                                        // text that Range cannot resolve throws and is skipped by
                                        // the catch.
                                        var dataRange = ws.Application.Range[match.Value];
                                        foreach (ExcelObjects.Range cell in dataRange.Cells)
                                        {
                                            try
                                            {
                                                // The sheet name is taken from the cell rather than
                                                // from ws, because the series may point at another
                                                // sheet. A cell used by several series gets one
                                                // result per series.
                                                results.Add(new FindResult
                                                {
                                                    SheetName = cell.Worksheet.Name,
                                                    CellAddress = cell.Address[false, false],
                                                    CellValue = cell.Value?.ToString(),
                                                    MatchType = "Chart Series Data",
                                                    Context = $"{chartName}: {series.Name ?? "Series"}"
                                                });
                                            }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
