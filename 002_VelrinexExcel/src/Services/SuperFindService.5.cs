/*
 * Scans the worksheets returned by GetWorksheets for sparklines, non-chart shapes and hyperlinks,
 * and turns each hit into a FindResult holding the sheet name, cell address, display value, match
 * type and a short context string. All three methods use nested try/catch blocks at the sheet,
 * group and item level. A failing COM call drops only the item it concerns, and a failure further
 * out still returns whatever results were collected so far. The methods share no state beyond the
 * GetWorksheets and Truncate helpers, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        public List<FindResult> SearchSparklines(string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                foreach (Worksheet ws in GetWorksheets(lookIn, allSheets))
                {
                    try
                    {
                        // SparklineGroups is reached through dynamic late binding rather than a
                        // typed interop member, and a sheet whose lookup throws is skipped by the
                        // surrounding catch.
                        dynamic sparklineGroups = ((dynamic)ws).SparklineGroups;
                        if (sparklineGroups != null)
                        {
                            int groupCount = (int)sparklineGroups.Count;
                            // Excel collections are 1-based, so indices run from 1 to Count
                            // inclusive; a Count of 3 visits items 1, 2 and 3.
                            for (int i = 1; i <= groupCount; i++)
                            {
                                try
                                {
                                    dynamic group = sparklineGroups.Item[i];
                                    int count = (int)group.Count;
                                    // The group type is read once and reused as the label for
                                    // every sparkline in that group.
                                    string sparkType = (string)group.Type.ToString();
                                    
                                    for (int j = 1; j <= count; j++)
                                    {
                                        try
                                        {
                                            dynamic sparkline = group.Item[j];
                                            // Address[false, false] yields a relative address
                                            // without dollar signs, such as "B4" instead of
                                            // "$B$4".
                                            string location = (string)sparkline.Location.Address[false, false];
                                            string sourceData = (string)sparkline.SourceData;
                                            // A sparkline that throws while its location or source
                                            // is being read is not added, but the loop continues
                                            // with the next index.
                                            results.Add(new FindResult
                                            {
                                                SheetName = ws.Name,
                                                CellAddress = location,
                                                CellValue = "Sparkline (" + sparkType + ")",
                                                MatchType = "Sparkline",
                                                Context = "Source: " + Truncate(sourceData ?? "", 40)
                                            });
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return results;
        }

        public List<FindResult> SearchShapes(string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                foreach (Worksheet ws in GetWorksheets(lookIn, allSheets))
                {
                    try
                    {
                        foreach (Shape shape in ws.Shapes)
                        {
                            try
                            {
                                // Chart shapes are skipped, so they never produce a Shape result
                                // from this method.
                                if (shape.Type == MsoShapeType.msoChart)
                                    continue;

                                string shapeName = shape.Name ?? "Shape";
                                string shapeType = shape.Type.ToString();
                                string cellAddr = "A1";
                                // When TopLeftCell is null or the call throws, the address stays
                                // "A1", so CellAddress is never null.
                                try { cellAddr = shape.TopLeftCell?.Address[false, false] ?? "A1"; } catch { }
                                
                                string textContent = "";
                                try
                                {
                                    // Text is read only when HasText reports msoTrue. If reading
                                    // it throws, textContent stays empty and the shape is still
                                    // reported.
                                    if (shape.TextFrame2 != null && shape.TextFrame2.HasText == MsoTriState.msoTrue)
                                    {
                                        textContent = shape.TextFrame2.TextRange.Text;
                                    }
                                }
                                catch { }

                                // Without text, the context becomes the name plus the enum type,
                                // for example "Rectangle 1 (msoAutoShape)". Otherwise it is the
                                // shape's text passed through Truncate with a limit of 50.
                                results.Add(new FindResult
                                {
                                    SheetName = ws.Name,
                                    CellAddress = cellAddr,
                                    CellValue = shapeName,
                                    MatchType = "Shape",
                                    Context = string.IsNullOrEmpty(textContent) ? shapeName + " (" + shapeType + ")" : Truncate(textContent, 50)
                                });
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return results;
        }

        public List<FindResult> SearchHyperlinks(string searchTerm, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();
            try
            {
                foreach (Worksheet ws in GetWorksheets(lookIn, allSheets))
                {
                    try
                    {
                        foreach (Hyperlink hyperlink in ws.Hyperlinks)
                        {
                            try
                            {
                                string address = hyperlink.Address ?? "";
                                string textToDisplay = hyperlink.TextToDisplay ?? "";
                                string subAddress = hyperlink.SubAddress ?? "";
                                // Null parts become empty strings, so the concatenation cannot
                                // fail, and a single IndexOf checks the address, display text and
                                // sub-address together.
                                string target = address + " " + textToDisplay + " " + subAddress;

                                // A null or empty term lists every hyperlink. Otherwise the match
                                // ignores case, so "EXAMPLE" finds a link whose address contains
                                // "example".
                                if (string.IsNullOrEmpty(searchTerm) || target.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string cellAddr = "A1";
                                    // The cell comes from the hyperlink's anchored Range, and it
                                    // falls back to "A1" when that Range is null or unreadable.
                                    try { cellAddr = hyperlink.Range?.Address[false, false] ?? "A1"; } catch { }
                                    results.Add(new FindResult
                                    {
                                        SheetName = ws.Name,
                                        CellAddress = cellAddr,
                                        CellValue = textToDisplay,
                                        MatchType = "Hyperlink",
                                        Context = Truncate(address, 50)
                                    });
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // The list may be partial or empty, since every failure is swallowed instead of
            // reported to the caller.
            return results;
        }
    }
}
