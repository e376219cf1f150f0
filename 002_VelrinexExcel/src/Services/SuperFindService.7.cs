/*
 * Searches the active workbook for structural ranges rather than cell text, and turns each hit
 * into a FindResult. SearchRanges picks one branch by the operator. Print areas, used ranges,
 * Velrinex links and the row or column parity branches walk the worksheets that GetWorksheets
 * returns for the given scope. Named ranges come from the workbook's Names collection, and watches
 * come from the application's Watches list. Every branch appends to one shared results list, and
 * nested try/catch blocks let a failure on one sheet, name, shape or cell skip only that item.
 */
using System;
using System.Collections.Generic;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class SuperFindService
    {
        /// <summary>
        /// Returns one FindResult per matching cell, except the used-range branch, which gives one
        /// per sheet, and the named-range branch, which gives one per name. lookIn and allSheets
        /// only steer the branches that call GetWorksheets; the named-range and watch branches read
        /// collections for the whole workbook or application instead.
        /// </summary>
        public List<FindResult> SearchRanges(RangesSearchOperator op, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                var wb = _excelApp.ActiveWorkbook;
                // With no workbook open there is nothing to search, so an empty list is returned
                // instead of null.
                if (wb == null) return results;

                switch (op)
                {
                    case RangesSearchOperator.PrintAreas:
                        var sheets = GetWorksheets(lookIn, allSheets);
                        foreach (Excel.Worksheet sheet in sheets)
                        {
                            try
                            {
                                // PrintArea is an address string on the sheet's page setup. An
                                // empty value means no print area is set, so that sheet adds
                                // nothing.
                                string printArea = sheet.PageSetup.PrintArea;
                                if (!string.IsNullOrEmpty(printArea))
                                {
                                    try
                                    {
                                        // The stored address is resolved back into a Range and
                                        // expanded cell by cell. A print area of A1:C10 yields 30
                                        // results, and each carries the whole print-area string as
                                        // its context.
                                        foreach (Excel.Range cell in sheet.Range[printArea].Cells)
                                        {
                                            try
                                            {
                                                // A single unreadable cell is dropped on its own,
                                                // and the walk over the rest of the area continues.
                                                results.Add(new FindResult
                                                {
                                                    SheetName = sheet.Name,
                                                    CellAddress = cell.Address[false, false],
                                                    CellValue = cell.Value?.ToString(),
                                                    MatchType = "Print Area",
                                                    Context = $"Print Area: {printArea}"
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
                        break;

                    case RangesSearchOperator.UsedRange:
                        sheets = GetWorksheets(lookIn, allSheets);
                        foreach (Excel.Worksheet sheet in sheets)
                        {
                            try
                            {
                                Excel.Range usedRange = sheet.UsedRange;
                                if (usedRange != null)
                                {
                                    // Only a summary is recorded here: the used-range address plus
                                    // its size. For example, B2:D11 gives "10 rows x 3 cols".
                                    results.Add(new FindResult
                                    {
                                        SheetName = sheet.Name,
                                        CellAddress = usedRange.Address[false, false],
                                        CellValue = $"{usedRange.Rows.Count} rows x {usedRange.Columns.Count} cols",
                                        MatchType = "Used Range",
                                        Context = usedRange.Address[false, false]
                                    });
                                }
                            }
                            catch { }
                        }
                        break;

                    case RangesSearchOperator.NamedRanges:
                    case RangesSearchOperator.NamedRangesVisibleName:
                        // Both named-range operators share this branch. The VisibleName variant
                        // only adds a filter that skips names whose Visible flag is false.
                        bool visibleOnly = op == RangesSearchOperator.NamedRangesVisibleName;
                        foreach (Excel.Name name in wb.Names)
                        {
                            try
                            {
                                if (visibleOnly && !name.Visible) continue;
                                // These defaults stand when the name does not resolve to a range.
                                // In that case the sheet shows as Workbook and the address falls
                                // back to the name itself.
                                string refersToSheet = "Workbook";
                                string address = name.Name;
                                try
                                {
                                    // Reading RefersToRange sits in its own try, so a name without
                                    // a usable range still produces a result with the defaults
                                    // above instead of being dropped.
                                    Excel.Range r = name.RefersToRange;
                                    if (r != null)
                                    {
                                        refersToSheet = r.Worksheet.Name;
                                        address = r.Address[false, false];
                                    }
                                }
                                catch { }

                                // CellValue holds the name, and Context holds its RefersTo text
                                // shortened by Truncate with a limit of 50.
                                results.Add(new FindResult
                                {
                                    SheetName = refersToSheet,
                                    CellAddress = address,
                                    CellValue = name.Name,
                                    MatchType = "Named Range",
                                    Context = Truncate(name.RefersTo?.ToString() ?? "", 50)
                                });
                            }
                            catch { }
                        }
                        break;

                    case RangesSearchOperator.VelrinexLinkedCells:
                        sheets = GetWorksheets(lookIn, allSheets);
                        foreach (Excel.Worksheet sheet in sheets)
                        {
                            try
                            {
                                Excel.Range usedRange = sheet.UsedRange;
                                if (usedRange == null) continue;

                                // Every cell of the used range is visited, so the cost of this
                                // branch grows with the size of the sheet.
                                foreach (Excel.Range cell in usedRange.Cells)
                                {
                                    try
                                    {
                                        // Check comments for Velrinex links
                                        var comment = cell.Comment;
                                        if (comment != null)
                                        {
                                            string text = comment.Text();
                                            // Only comment text that begins with the FT_ prefix
                                            // counts as a link, and the prefix test is
                                            // case-sensitive.
                                            if (text != null && text.StartsWith("FT_"))
                                            {
                                                results.Add(new FindResult
                                                {
                                                    SheetName = sheet.Name,
                                                    CellAddress = cell.Address[false, false],
                                                    CellValue = cell.Value?.ToString(),
                                                    MatchType = "Velrinex Link",
                                                    Context = Truncate(text, 50)
                                                });
                                                continue;
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // Check shapes/textboxes for Velrinex import markers
                                foreach (Excel.Shape shape in sheet.Shapes)
                                {
                                    try
                                    {
                                        // Shapes are checked after the cells of the same sheet,
                                        // using the same FT_ prefix on their alternative text. A
                                        // null alternative text becomes an empty string, so
                                        // StartsWith is never called on null.
                                        string altText = shape.AlternativeText ?? "";
                                        if (altText.StartsWith("FT_"))
                                        {
                                            string addr = "A1";
                                            // The shape is reported at its top-left cell. If that
                                            // cell cannot be read, the result still points at A1
                                            // instead of being lost.
                                            try { addr = shape.TopLeftCell?.Address[false, false] ?? "A1"; } catch { }
                                            results.Add(new FindResult
                                            {
                                                SheetName = sheet.Name,
                                                CellAddress = addr,
                                                CellValue = shape.Name,
                                                MatchType = "Velrinex Link",
                                                Context = Truncate(altText, 50)
                                            });
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        break;

                    case RangesSearchOperator.WatchedCells:
                        try
                        {
                            // Watches is reached through dynamic dispatch, so member names are
                            // resolved at run time. Any mismatch surfaces as an exception, which
                            // the surrounding try catches.
                            dynamic watches = _excelApp.Watches;
                            if (watches != null)
                            {
                                int count = watches.Count;
                                // The collection is indexed from 1 to Count, following the
                                // one-based convention of Excel collections.
                                for (int i = 1; i <= count; i++)
                                {
                                    try
                                    {
                                        dynamic watch = watches[i];
                                        // Each watch's Source is treated as a Range. The context
                                        // repeats the sheet-qualified address, for example
                                        // Sheet1!C4.
                                        Excel.Range watchRange = watch.Source;
                                        if (watchRange != null)
                                        {
                                            results.Add(new FindResult
                                            {
                                                SheetName = watchRange.Worksheet.Name,
                                                CellAddress = watchRange.Address[false, false],
                                                CellValue = watchRange.Value?.ToString(),
                                                MatchType = "Watch",
                                                Context = $"Watch: {watchRange.Worksheet.Name}!{watchRange.Address[false, false]}"
                                            });
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;

                    case RangesSearchOperator.OddRows:
                    case RangesSearchOperator.EvenRows:
                    case RangesSearchOperator.OddColumns:
                    case RangesSearchOperator.EvenColumns:
                        sheets = GetWorksheets(lookIn, allSheets);
                        foreach (Excel.Worksheet sheet in sheets)
                        {
                            try
                            {
                                Excel.Range usedRange = sheet.UsedRange;
                                if (usedRange == null) continue;
                                
                                // Loop bounds come from the used range's first row and column plus
                                // its counts. The loops therefore use absolute sheet numbers, not
                                // positions inside the range.
                                int startRow = usedRange.Row;
                                int startCol = usedRange.Column;
                                int rowCount = usedRange.Rows.Count;
                                int colCount = usedRange.Columns.Count;

                                for (int r = startRow; r < startRow + rowCount; r++)
                                {
                                    for (int c = startCol; c < startCol + colCount; c++)
                                    {
                                        bool matches = false;
                                        // Parity is tested on the absolute one-based row or column
                                        // number. For a used range B3:D6, rows run 3 to 6 and
                                        // columns 2 to 4. OddRows matches rows 3 and 5 across
                                        // three columns for six results, and EvenColumns matches
                                        // only column C for four.
                                        switch (op)
                                        {
                                            case RangesSearchOperator.OddRows: matches = (r % 2 == 1); break;
                                            case RangesSearchOperator.EvenRows: matches = (r % 2 == 0); break;
                                            case RangesSearchOperator.OddColumns: matches = (c % 2 == 1); break;
                                            case RangesSearchOperator.EvenColumns: matches = (c % 2 == 0); break;
                                        }

                                        if (matches)
                                        {
                                            try
                                            {
                                                // Cells[r, c] returns an object, so it is cast to
                                                // Range before its address and value are read. The
                                                // operator name serves as both the match type and
                                                // the context.
                                                Excel.Range cell = (Excel.Range)sheet.Cells[r, c];
                                                results.Add(new FindResult
                                                {
                                                    SheetName = sheet.Name,
                                                    CellAddress = cell.Address[false, false],
                                                    CellValue = cell.Value?.ToString(),
                                                    MatchType = op.ToString(),
                                                    Context = op.ToString()
                                                });
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Swallow exceptions to ensure we always return whatever results were collected.
            }

            // An operator without a case in the switch matches nothing and leaves the list empty.
            return results;
        }
    }
}
