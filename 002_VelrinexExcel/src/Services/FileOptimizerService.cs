/*
 * Trims an Excel workbook through COM Interop by deleting named ranges whose name text appears in
 * no cell formula and deleting custom styles applied to no used cell. It can also list the
 * workbook's external links and optionally break them. ReduceFileSize runs these steps in order
 * (names, styles, link count), saves, and reports the file size in KB before and after.
 * GetWorkbookStats only counts the same items. Every public method catches its own exceptions and
 * returns its defaults or whatever partial result it had built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class FileOptimizerService
    {
        private readonly Excel.Application _excelApp;

        /// <summary>
        /// A null application throws ArgumentNullException here; every other method reports failure
        /// through its return value instead.
        /// </summary>
        public FileOptimizerService(Excel.Application excelApp)
        {
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
        }

        /// <summary>
        /// Remove unused named ranges from the workbook
        /// </summary>
        public int RemoveUnusedNames(Excel.Workbook workbook)
        {
            int removedCount = 0;

            try
            {
                if (workbook == null)
                    return removedCount;

                // Names are collected in a first pass and deleted in a second, so the Names
                // collection is not changed while the foreach is still enumerating it.
                List<string> namesToDelete = new List<string>();

                // Find all named ranges
                foreach (Excel.Name name in workbook.Names)
                {
                    // A name whose properties throw is simply kept; one bad entry does not stop
                    // the scan.
                    try
                    {
                        // Skip built-in names like _xlfn
                        if (name.Name.StartsWith("_xlfn") || name.Name.StartsWith("_xlnm"))
                            continue;

                        // Check if name is used anywhere
                        if (!HasDependents(workbook, name.Name))
                        {
                            // Use is decided by a plain substring search of formulas, so a name
                            // "Tax" counts as used if any formula contains "TaxRate".
                            namesToDelete.Add(name.Name);
                        }
                    }
                    catch (Exception) { }
                }

                // Delete unused names
                foreach (string nameName in namesToDelete)
                {
                    try
                    {
                        // Lookup is by the saved name string; a name that has meanwhile become
                        // unreachable throws and is skipped.
                        workbook.Names.Item(nameName).Delete();
                        // Only deletions that succeeded are counted.
                        removedCount++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Returns 0 for a null workbook; if the outer block fails partway, returns the
            // deletions made so far.
            return removedCount;
        }

        /// <summary>
        /// Remove unused cell styles from the workbook
        /// </summary>
        public int RemoveUnusedStyles(Excel.Workbook workbook)
        {
            int removedCount = 0;

            try
            {
                if (workbook == null)
                    return removedCount;

                // Unused styles are matched by name against the set that GetUsedStyles builds from
                // every used cell of every sheet.
                List<string> stylesToDelete = new List<string>();

                // Get styles in use
                HashSet<string> usedStyles = GetUsedStyles(workbook);

                // Find unused styles
                foreach (Excel.Style style in workbook.Styles)
                {
                    try
                    {
                        // Skip built-in styles
                        if (style.BuiltIn || style.Name == "Normal")
                            continue;

                        // Custom styles missing from that set are queued; for example, a style
                        // applied only to cells outside every UsedRange is removed.
                        if (!usedStyles.Contains(style.Name))
                        {
                            stylesToDelete.Add(style.Name);
                        }
                    }
                    catch (Exception) { }
                }

                // Delete unused styles
                foreach (string styleName in stylesToDelete)
                {
                    try
                    {
                        // The Styles indexer looks the style up by name; a failure leaves it in
                        // place and uncounted.
                        workbook.Styles[styleName].Delete();
                        removedCount++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return removedCount;
        }

        /// <summary>
        /// List external workbook links and optionally break them
        /// </summary>
        public List<string> RemoveExternalLinks(Excel.Workbook workbook, bool removeLinks = false)
        {
            List<string> removedLinks = new List<string>();

            try
            {
                if (workbook == null)
                    return removedLinks;

                // Get all external links
                try
                {
                    // Called without a type argument; a null result means there are no links to
                    // report.
                    dynamic linkSources = workbook.LinkSources();

                    if (linkSources != null)
                    {
                        foreach (dynamic link in linkSources)
                        {
                            // Each link source is recorded before any break attempt, so the list
                            // holds every link found, whether or not breaking it later succeeds.
                            removedLinks.Add(link.ToString());

                            if (removeLinks)
                            {
                                try
                                {
                                    // Breaking an Excel link replaces formulas that point at that
                                    // source workbook with their current values.
                                    workbook.BreakLink(link.ToString(), Excel.XlLinkType.xlLinkTypeExcelLinks);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }

            return removedLinks;
        }

        /// <summary>
        /// Optimize workbook file size
        /// </summary>
        public Dictionary<string, object> ReduceFileSize(Excel.Workbook workbook)
        {
            // Defaults are boxed int zeros, while the measured values written later are boxed
            // longs, so readers must cope with both. "SpaceSaved" appears only when every step
            // completes.
            Dictionary<string, object> stats = new Dictionary<string, object>
            {
                { "BeforeSize", 0 },
                { "AfterSize", 0 },
                { "NamesRemoved", 0 },
                { "StylesRemoved", 0 },
                { "ExternalLinks", 0 }
            };

            try
            {
                // With no file name there is nothing to measure, so the zeroed defaults are
                // returned.
                if (workbook == null || string.IsNullOrEmpty(workbook.FullName))
                    return stats;

                // Get file size before
                long beforeSize = new System.IO.FileInfo(workbook.FullName).Length / 1024; // KB
                // Integer division truncates: a file of 1,500 bytes reports 1 KB and one of 900
                // bytes reports 0.
                stats["BeforeSize"] = beforeSize;

                // Remove unused names
                int namesRemoved = RemoveUnusedNames(workbook);
                stats["NamesRemoved"] = namesRemoved;

                // Remove unused styles
                int stylesRemoved = RemoveUnusedStyles(workbook);
                stats["StylesRemoved"] = stylesRemoved;

                // Count external links without breaking them
                var removedLinks = RemoveExternalLinks(workbook, false);
                // Passing false only counts links; the workbook's formulas are left untouched.
                stats["ExternalLinks"] = removedLinks.Count;

                // Save the workbook
                workbook.Save();

                // Get file size after
                long afterSize = new System.IO.FileInfo(workbook.FullName).Length / 1024; // KB
                // Measured after Save, so it reflects the file just written over the original.
                stats["AfterSize"] = afterSize;

                // Calculate savings
                stats["SpaceSaved"] = beforeSize - afterSize;
            }
            catch (Exception)
            {
            }

            return stats;
        }

        /// <summary>
        /// Get workbook statistics for optimization
        /// </summary>
        public Dictionary<string, object> GetWorkbookStats(Excel.Workbook workbook)
        {
            Dictionary<string, object> stats = new Dictionary<string, object>
            {
                { "NamedRangesCount", 0 },
                { "StylesCount", 0 },
                { "ExternalLinksCount", 0 },
                { "SheetsCount", 0 },
                { "UsedRangeSize", "N/A" }
            };

            try
            {
                if (workbook == null)
                    return stats;

                // Count named ranges
                int namedRangesCount = 0;
                foreach (Excel.Name name in workbook.Names)
                {
                    try
                    {
                        // Uses the same prefix filter as RemoveUnusedNames, so this count covers
                        // the same candidates.
                        if (!name.Name.StartsWith("_xlfn") && !name.Name.StartsWith("_xlnm"))
                            namedRangesCount++;
                    }
                    catch (Exception) { }
                }
                stats["NamedRangesCount"] = namedRangesCount;

                // Count styles
                int stylesCount = 0;
                // This loop has no per-item catch: one failing style jumps to the outer catch,
                // leaving the link, sheet and range entries at their defaults.
                foreach (Excel.Style style in workbook.Styles)
                {
                    if (!style.BuiltIn && style.Name != "Normal")
                        stylesCount++;
                }
                stats["StylesCount"] = stylesCount;

                // Count external links
                try
                {
                    dynamic linkSources = workbook.LinkSources();
                    if (linkSources != null)
                        stats["ExternalLinksCount"] = linkSources.Length;
                }
                catch (Exception) { }

                // Count sheets
                stats["SheetsCount"] = workbook.Sheets.Count;

                // Get used range size
                try
                {
                    // Sheets is 1-based. If the first sheet is not a worksheet, the cast throws
                    // and "UsedRangeSize" stays "N/A".
                    Excel.Worksheet firstSheet = (Excel.Worksheet)workbook.Sheets[1];
                    Excel.Range usedRange = firstSheet.UsedRange;
                    if (usedRange != null)
                    {
                        // Records only the dimensions, for example "10 rows, 3 columns"; the
                        // range's starting cell is not included.
                        stats["UsedRangeSize"] = $"{usedRange.Rows.Count} rows, {usedRange.Columns.Count} columns";
                    }
                }
                catch (Exception) { }
            }
            catch (Exception)
            {
            }

            return stats;
        }

        /// <summary>
        /// Check if a named range has dependents
        /// </summary>
        private bool HasDependents(Excel.Workbook workbook, string rangeName)
        {
            try
            {
                // Any exception raised here, outside a single sheet's scan, makes the method
                // return false, so the name is treated as unused.
                foreach (Excel.Worksheet sheet in workbook.Sheets)
                {
                    try
                    {
                        // Visits every cell of each sheet's UsedRange one COM call at a time, so
                        // the cost grows with the used area. It can run once per candidate name.
                        foreach (Excel.Range cell in sheet.UsedRange.Cells)
                        {
                            // Cells whose Formula is not a string are skipped.
                            string formula = cell.Formula as string;
                            // string.Contains is ordinal and case-sensitive, so "taxrate" in a
                            // formula does not match a name "TaxRate".
                            if (formula != null && formula.Contains(rangeName))
                                return true;
                        }
                    }
                    catch (Exception) { }
                }
                // Reached only after every sheet has been scanned with no match.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get all styles currently in use
        /// </summary>
        private HashSet<string> GetUsedStyles(Excel.Workbook workbook)
        {
            // Seeded with "Normal" so that style always counts as used, even when no cell is
            // scanned.
            HashSet<string> usedStyles = new HashSet<string> { "Normal" };

            try
            {
                foreach (Excel.Worksheet sheet in workbook.Sheets)
                {
                    try
                    {
                        foreach (Excel.Range cell in sheet.UsedRange.Cells)
                        {
                            try
                            {
                                // Read dynamically so the name can be taken from whatever object
                                // the cell's Style property returns.
                                dynamic style = cell.Style;
                                if (style != null)
                                {
                                    string styleName = style.Name as string;
                                    // Null or empty names are ignored; the set discards
                                    // duplicates, so each style name is stored once.
                                    if (!string.IsNullOrEmpty(styleName))
                                        usedStyles.Add(styleName);
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception)
            {
            }

            // If scanning failed partway, the set holds only the styles seen up to that point.
            return usedStyles;
        }
    }
}
