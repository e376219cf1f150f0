/*
 * Scans the used range of the chosen worksheets cell by cell, turns each cell value into a date
 * where it can, and collects the cells that meet one date condition. A cell counts when its value
 * is already a DateTime, or when it holds a number whose number format contains a day, month or
 * year letter; that number is then read as an OLE Automation date. GetWorksheets picks the sheets
 * from lookIn and allSheets. Errors at cell, sheet or whole-search level are caught and dropped,
 * so the caller gets whatever matches were gathered before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;


namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        /// <summary>
        /// Operators that need date1 or date2 give no match when that date is missing. Between and
        /// NotBetween treat date1 as the lower bound and date2 as the upper bound, both inclusive;
        /// if date1 falls after date2, Between matches nothing and NotBetween matches every date.
        /// </summary>
        public List<FindResult> SearchDates(DateSearchOperator op, DateTime? date1, DateTime? date2, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                var sheets = GetWorksheets(lookIn, allSheets);
                // Read once so that InTheFuture and InThePast compare every cell with the same
                // day, even if the scan runs past midnight.
                var today = DateTime.Now;

                foreach (Worksheet ws in sheets)
                {
                    try 
                    {
                        Range used = ws.UsedRange;
                        if (used == null) continue;

                        foreach (Range cell in used.Cells)
                        {
                            try
                            {
                                object val = cell.Value;
                                if (val == null) continue;

                                DateTime valDate;

                                if (val is DateTime)
                                {
                                    valDate = (DateTime)val;
                                }
                                else if (val is double) // Excel dates are often doubles
                                {
                                    double d = (double)val;
                                    // Check format
                                    string fmt = cell.NumberFormat?.ToString() ?? "";
                                    // The test is a plain letter search on the format text:
                                    // "General" and "0.00" are skipped, while "m/d/yyyy" passes,
                                    // as would any other format that contains one of these
                                    // letters.
                                    if (fmt.Contains("d") || fmt.Contains("m") || fmt.Contains("y") || fmt.Contains("D") || fmt.Contains("M") || fmt.Contains("Y"))
                                    {
                                        try 
                                        {
                                            // FromOADate throws for numbers outside the range it
                                            // accepts, and the catch skips such cells.
                                            valDate = DateTime.FromOADate(d);
                                        }
                                        catch { continue; }
                                    }
                                    else continue; // Skip non-date doubles
                                }
                                else continue;

                                bool match = false;
                                switch (op)
                                {
                                    case DateSearchOperator.Any: match = true; break;
                                    // All comparisons use .Date, so a value at 15:30 on the target
                                    // day still matches On, and a time later that day is not After
                                    // it.
                                    case DateSearchOperator.On: match = date1.HasValue && valDate.Date == date1.Value.Date; break;
                                    case DateSearchOperator.Before: match = date1.HasValue && valDate.Date < date1.Value.Date; break;
                                    case DateSearchOperator.OnOrBefore: match = date1.HasValue && valDate.Date <= date1.Value.Date; break;
                                    case DateSearchOperator.After: match = date1.HasValue && valDate.Date > date1.Value.Date; break;
                                    case DateSearchOperator.OnOrAfter: match = date1.HasValue && valDate.Date >= date1.Value.Date; break;
                                    case DateSearchOperator.Between: match = date1.HasValue && date2.HasValue && valDate.Date >= date1.Value.Date && valDate.Date <= date2.Value.Date; break;
                                    case DateSearchOperator.NotBetween: match = date1.HasValue && date2.HasValue && (valDate.Date < date1.Value.Date || valDate.Date > date2.Value.Date); break;
                                    case DateSearchOperator.InTheFuture: match = valDate.Date > today.Date; break;
                                    case DateSearchOperator.InThePast: match = valDate.Date < today.Date; break;
                                    // InYear compares only the year, and InMonth compares only the
                                    // month, so a March value from any year matches when date1 is
                                    // in March.
                                    case DateSearchOperator.InYear: match = date1.HasValue && valDate.Year == date1.Value.Year; break;
                                    case DateSearchOperator.InMonth: match = date1.HasValue && valDate.Month == date1.Value.Month; break;
                                    case DateSearchOperator.InCalendarQuarter: 
                                        if(date1.HasValue) {
                                            // Quarter index runs from 0 to 3: month 5 gives
                                            // (5-1)/3 = 1, the second quarter. Like InMonth, the
                                            // year is ignored.
                                            int q1 = (date1.Value.Month - 1) / 3;
                                            match = ((valDate.Month - 1) / 3) == q1;
                                        }
                                        break;
                                    case DateSearchOperator.IsWeekday: match = valDate.DayOfWeek != DayOfWeek.Saturday && valDate.DayOfWeek != DayOfWeek.Sunday; break;
                                    case DateSearchOperator.IsWeekend: match = valDate.DayOfWeek == DayOfWeek.Saturday || valDate.DayOfWeek == DayOfWeek.Sunday; break;
                                    case DateSearchOperator.IsMonday: match = valDate.DayOfWeek == DayOfWeek.Monday; break;
                                    case DateSearchOperator.IsTuesday: match = valDate.DayOfWeek == DayOfWeek.Tuesday; break;
                                    case DateSearchOperator.IsWednesday: match = valDate.DayOfWeek == DayOfWeek.Wednesday; break;
                                    case DateSearchOperator.IsThursday: match = valDate.DayOfWeek == DayOfWeek.Thursday; break;
                                    case DateSearchOperator.IsFriday: match = valDate.DayOfWeek == DayOfWeek.Friday; break;
                                }

                                if (match)
                                {
                                    // The address is relative A1 with no $ signs. CellValue and
                                    // Context both hold the date as yyyy-MM-dd, so any time part
                                    // is dropped.
                                    results.Add(new FindResult
                                    {
                                        SheetName = ws.Name,
                                        CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                        CellValue = valDate.ToString("yyyy-MM-dd"),
                                        MatchType = "Date",
                                        Context = valDate.ToString("yyyy-MM-dd")
                                    });
                                }
                            }
                            catch {}
                        }
                    }
                    catch (Exception) {}
                }
            }
            catch(Exception) {}
            // Returns the matches in sheet order and then in the order the used range lists its
            // cells.
            return results;
        }
    }
}
