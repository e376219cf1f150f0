/*
 * Searches the active Excel workbook through COM interop and returns a new list of FindResult
 * entries. SearchRanges matches the workbook's defined names against a term. SearchData runs one
 * structured-data search per worksheet, and its helpers append to a shared list. Exceptions are
 * caught per item and overall, so a failure yields a partial or empty list instead of an error.
 */
using System;
using System.Collections.Generic;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class SuperFindService
    {
        public List<FindResult> SearchRanges(string searchTerm, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                // With no workbook open, the empty list is returned.
                if (wb == null)
                    return results;

                foreach (Excel.Name name in wb.Names)
                {
                    // The per-name try means one unreadable name skips only that entry, not the
                    // whole loop.
                    try
                    {
                        string nameString = name.Name ?? "";
                        // RefersTo holds the name's reference formula text; a null becomes an
                        // empty string so the concatenation and Truncate below still receive a
                        // string.
                        dynamic refersTo = name.RefersTo?.ToString() ?? "";

                        // A null or empty term matches every name. Otherwise the match is a
                        // case-insensitive substring test over the name, a space and the reference
                        // text, so "sales" matches a name like "Q1_Sales".
                        if (!string.IsNullOrEmpty(searchTerm) &&
                            ((nameString + " " + refersTo).IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) < 0))
                        {
                            continue;
                        }

                        // These are fallbacks for names that do not resolve to a cell range: the
                        // sheet shows as "Workbook" and the address repeats the name.
                        string sheetName = "Workbook";
                        string cellAddress = nameString;

                        try
                        {
                            Excel.Range range = name.RefersToRange;
                            if (range != null)
                            {
                                sheetName = range.Worksheet.Name;
                                // Passing false for both absolute flags gives a relative A1
                                // address, e.g. "B2:D10" rather than "$B$2:$D$10".
                                cellAddress = range.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                            }
                        }
                        catch
                        {
                            // Workbook-scoped names often don't resolve as a Sheet!A1 range.
                        }

                        // CellValue holds the name itself, and Context holds the reference text
                        // passed through Truncate with a limit of 50.
                        FindResult findResult = new FindResult
                        {
                            SheetName = sheetName,
                            CellAddress = cellAddress,
                            CellValue = nameString,
                            MatchType = "Named Range",
                            Context = Truncate(refersTo, 50)
                        };

                        results.Add(findResult);
                    }
                    catch
                    {
                        // Ignore inaccessible names
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail to avoid breaking the UI
            }

            return results;
        }

        public List<FindResult> SearchData(DataSearchOperator op, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                // The sheets come from GetWorksheets, driven by lookIn and allSheets.
                var worksheets = GetWorksheets(lookIn, allSheets);
                foreach (Excel.Worksheet worksheet in worksheets)
                {
                    // If a helper throws, only that sheet is skipped, and any results it added
                    // before throwing stay in the list.
                    try
                    {
                        // An operator value with no case here adds nothing for the sheet.
                        switch (op)
                        {
                            case DataSearchOperator.DataValidation:
                                SearchDataValidation(worksheet, results);
                                break;
                            case DataSearchOperator.FilteredData:
                                SearchFilteredData(worksheet, results);
                                break;
                            case DataSearchOperator.Tables:
                                SearchListObjects(worksheet, results);
                                break;
                            case DataSearchOperator.QueryTables:
                                SearchQueryTables(worksheet, results);
                                break;
                            case DataSearchOperator.PivotTables:
                                SearchPivotTables(worksheet, results);
                                break;
                            case DataSearchOperator.ChartSeriesData:
                                SearchChartSeriesData(worksheet, results);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Silently fail to avoid breaking the UI
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail to avoid breaking the UI
            }

            return results;
        }
    }
}
