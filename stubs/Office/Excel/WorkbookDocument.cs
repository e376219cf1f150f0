// Stand-in for the Office object model (host code, not project code): the stand-in's own JSON form of a workbook.
// A formula without "v" reads as 0 (no calculation engine).
// Entry points: WorkbookDocument.Load(Workbook, string json) and WorkbookDocument.Save(Workbook) -> string.
// The chart part hooks in per sheet through the partial methods ReadSheetObjects / WriteSheetObjects below.
//
// {
//   "activeSheet": "Sheet1",
//   "names": [ { "name": "Input", "refersTo": "=Sheet1!$A$1", "visible": true } ],
//   "links": [ "C:\\other.xlsx" ],
//   "properties": { "Author": "x" }, "customProperties": { "Client": "y" },
//   "sheets": [ {
//     "name": "Sheet1", "visible": -1, "selection": "A1", "tabColor": 255,
//     "cells": {
//       "A1": 5,                     // a plain value (number, text, true/false)
//       "B1": { "v": 10, "f": "=A1*2", "nf": "0.00", "e": "#DIV/0!",
//               "font": { "bold": true, "italic": false, "size": 11, "name": "Calibri", "color": 255, "underline": 2, "strike": false, "sup": false },
//               "fill": { "color": 65535, "pattern": 1 },
//               "borders": { "top": { "style": 1, "weight": 2, "color": 0 } },   // top bottom left right diagDown diagUp
//               "ha": -4108, "va": -4107, "indent": 1, "wrap": true, "style": "Normal",
//               "comment": "text", "commentAuthor": "me", "validation": 3, "formatConditions": 1, "array": true }
//     },
//     "rowHeights": { "1": 20 }, "columnWidths": { "A": 12 }, "hiddenRows": [ 3 ], "hiddenColumns": [ "C" ],
//     "merged": [ "A1:B1" ], "autoFilter": "A1:C10",
//     "hyperlinks": [ { "cell": "A1", "address": "http://x", "subAddress": "", "text": "x" } ],
//     "tables": [ { "name": "Table1", "range": "A1:C5" } ],
//     "pivotTables": [ { "name": "Pivot1", "range": "E1:F5" } ],
//     "queryTables": [ { "name": "Q1", "connection": "TEXT;x.csv", "range": "H1:H5" } ],
//     "printArea": "$A$1:$C$10", "gridlines": true, "zoom": 100
//   } ]
// }
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Reads and writes a workbook in the stand-in's JSON form.</summary>
    public static partial class WorkbookDocument
    {
        /// <summary>Charts and shapes of a sheet, read by the chart part of the stand-in.</summary>
        static partial void ReadSheetObjects(Worksheet sheet, JObject json);
        /// <summary>Charts and shapes of a sheet, written by the chart part of the stand-in.</summary>
        static partial void WriteSheetObjects(Worksheet sheet, JObject json);

        private static readonly (string key, XlBordersIndex index)[] Edges =
        {
            ("top", XlBordersIndex.xlEdgeTop), ("bottom", XlBordersIndex.xlEdgeBottom), ("left", XlBordersIndex.xlEdgeLeft),
            ("right", XlBordersIndex.xlEdgeRight), ("diagDown", XlBordersIndex.xlDiagonalDown), ("diagUp", XlBordersIndex.xlDiagonalUp)
        };

        /// <summary>Fills an empty workbook from the JSON text.</summary>
        public static void Load(Workbook wb, string json)
        {
            // Only the JSON form is parsed, so a real .xlsx package fails right here with a
            // JsonException, which Open turns into a COMException.
            var root = JObject.Parse(json);
            foreach (JObject js in (JArray)root["sheets"] ?? new JArray())
            {
                var ws = wb.AddSheet((string)js["name"] ?? wb.UniqueSheetName("Sheet" + (wb.SheetList.Count + 1)), null, null);
                ReadSheet(ws, js);
            }
            // A document with no sheets still gets Sheet1, since an Excel workbook always has at
            // least one sheet.
            if (wb.SheetList.Count == 0) wb.AddSheet("Sheet1", null, null);
            foreach (JObject n in (JArray)root["names"] ?? new JArray())
                wb.NameList.Add(new DefinedName(wb, (string)n["name"], (string)n["refersTo"], (bool?)n["visible"] ?? true));
            foreach (var l in (JArray)root["links"] ?? new JArray()) wb.Links.Add((string)l);
            foreach (var p in ((JObject)root["properties"])?.Properties() ?? Enumerable.Empty<JProperty>()) wb.BuiltinProps[p.Name].Value = ((JValue)p.Value).Value;
            foreach (var p in ((JObject)root["customProperties"])?.Properties() ?? Enumerable.Empty<JProperty>()) wb.CustomProps.Add(p.Name, false, null, ((JValue)p.Value).Value);
            string active = (string)root["activeSheet"];
            var activeSheet = wb.SheetList.FirstOrDefault(s => s.Name == active) ?? wb.SheetList[0];
            typeof(Workbook).GetField("_activeSheet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(wb, activeSheet);
        }

        private static void ReadSheet(Worksheet ws, JObject js)
        {
            if (js["visible"] != null) ws.Visible = (XlSheetVisibility)(int)js["visible"];
            if (js["tabColor"] != null) ws.Tab.Color = (double)js["tabColor"];
            foreach (var p in ((JObject)js["cells"])?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (!A1.TryParseArea(p.Name, out var at)) continue;
                for (int r = at.R1; r <= at.R2; r++)
                    for (int c = at.C1; c <= at.C2; c++)
                        ReadCell(ws.GetCell(r, c, true), p.Value);
            }
            foreach (var p in ((JObject)js["rowHeights"])?.Properties() ?? Enumerable.Empty<JProperty>()) ws.RowHeights[int.Parse(p.Name)] = (double)p.Value;
            foreach (var p in ((JObject)js["columnWidths"])?.Properties() ?? Enumerable.Empty<JProperty>()) ws.ColumnWidths[Col(p.Name)] = (double)p.Value;
            foreach (var h in (JArray)js["hiddenRows"] ?? new JArray()) ws.HiddenRows.Add((int)h);
            foreach (var h in (JArray)js["hiddenColumns"] ?? new JArray()) ws.HiddenColumns.Add(h.Type == JTokenType.Integer ? (int)h : Col((string)h));
            foreach (var m in (JArray)js["merged"] ?? new JArray()) if (A1.TryParseArea((string)m, out var mr)) ws.Merged.Add(mr);
            if (js["autoFilter"] != null && A1.TryParseArea((string)js["autoFilter"], out var af)) ws.AutoFilter = new AutoFilter(new Range(ws, af));
            foreach (JObject h in (JArray)js["hyperlinks"] ?? new JArray())
                if (A1.TryParseArea((string)h["cell"], out var hr))
                    ws.HyperlinkList.Add(new HyperlinkData { Where = hr, Address = (string)h["address"] ?? "", SubAddress = (string)h["subAddress"] ?? "", TextToDisplay = (string)h["text"] ?? "" });
            foreach (JObject t in (JArray)js["tables"] ?? new JArray())
                if (A1.TryParseArea((string)t["range"], out var tr)) ws.Tables.Add(new ListObject(ws, (string)t["name"], tr));
            foreach (JObject t in (JArray)js["pivotTables"] ?? new JArray())
                if (A1.TryParseArea((string)t["range"], out var tr)) ws.Pivots.Add(new PivotTable(ws, (string)t["name"], tr));
            foreach (JObject t in (JArray)js["queryTables"] ?? new JArray())
                if (A1.TryParseArea((string)t["range"], out var tr)) ws.Queries.Add(new QueryTable(ws, (string)t["name"], (string)t["connection"], tr));
            if (js["printArea"] != null) ws.PageSetup.PrintArea = (string)js["printArea"];
            if (js["selection"] != null) ws.LastSelection = new Range(ws, ws.ParseAreas((string)js["selection"], 1, 1));
            ReadSheetObjects(ws, js);
        }

        private static int Col(string letters) => int.TryParse(letters, out int n) ? n : A1.ColumnNumber(letters);

        private static object Scalar(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float: return (double)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.String: return (string)t;
                case JTokenType.Date: return (DateTime)t;
                default: return null;
            }
        }

        private static void ReadCell(CellData cell, JToken t)
        {
            if (!(t is JObject o))
            {
                var v = Scalar(t);
                if (v is string s && s.StartsWith("=") && s.Length > 1) Range.SetFormula(cell, s);
                else if (v is string e && ErrorValues.TryParse(e, out int code)) cell.Value = code;
                else cell.Value = v;
                return;
            }
            if (o["v"] != null) cell.Value = Scalar(o["v"]);
            if (o["date"] != null) cell.Value = DateTime.Parse((string)o["date"], CultureInfo.InvariantCulture);
            if (o["e"] != null && ErrorValues.TryParse((string)o["e"], out int err)) cell.Value = err;
            if (o["f"] != null) { cell.Formula = (string)o["f"]; if (cell.Value == null && o["v"] == null) cell.Value = 0.0; }
            if (o["array"] != null) cell.IsArray = (bool)o["array"];
            if (o["nf"] != null) cell.NumberFormat = (string)o["nf"];
            if (o["font"] is JObject f)
            {
                if (f["bold"] != null) cell.Bold = (bool)f["bold"];
                if (f["italic"] != null) cell.Italic = (bool)f["italic"];
                if (f["strike"] != null) cell.Strikethrough = (bool)f["strike"];
                if (f["sup"] != null) cell.Superscript = (bool)f["sup"];
                if (f["sub"] != null) cell.Subscript = (bool)f["sub"];
                if (f["size"] != null) cell.FontSize = (double)f["size"];
                if (f["name"] != null) cell.FontName = (string)f["name"];
                if (f["color"] != null) { cell.FontColor = (double)f["color"]; cell.FontColorIndex = Palette.IndexOf(cell.FontColor); }
                if (f["colorIndex"] != null) cell.FontColorIndex = (int)f["colorIndex"];
                if (f["underline"] != null) cell.Underline = (int)f["underline"];
            }
            if (o["fill"] is JObject fill)
            {
                if (fill["color"] != null) { cell.FillColor = (double)fill["color"]; cell.FillColorIndex = Palette.IndexOf(cell.FillColor); cell.Pattern = (int)XlPattern.xlPatternSolid; }
                if (fill["pattern"] != null) cell.Pattern = (int)fill["pattern"];
                if (fill["patternColor"] != null) cell.PatternColor = (double)fill["patternColor"];
            }
            if (o["borders"] is JObject b)
                foreach (var (key, index) in Edges)
                    if (b[key] is JObject e)
                    {
                        var bd = cell.Border((int)index, true);
                        bd.LineStyle = (int?)e["style"] ?? (int)XlLineStyle.xlContinuous;
                        if (e["weight"] != null) bd.Weight = (int)e["weight"];
                        if (e["color"] != null) { bd.Color = (double)e["color"]; bd.ColorIndex = Palette.IndexOf(bd.Color); }
                    }
            if (o["ha"] != null) cell.HAlign = (int)o["ha"];
            if (o["va"] != null) cell.VAlign = (int)o["va"];
            if (o["indent"] != null) cell.IndentLevel = (int)o["indent"];
            if (o["wrap"] != null) cell.WrapText = (bool)o["wrap"];
            if (o["style"] != null) cell.Style = (string)o["style"];
            if (o["validation"] != null) cell.ValidationType = (int)o["validation"];
            if (o["formatConditions"] != null) cell.FormatConditionCount = (int)o["formatConditions"];
            if (o["comment"] != null) cell.Comment = new CommentData { Text = (string)o["comment"], Author = (string)o["commentAuthor"] ?? "" };
        }

        /// <summary>The workbook as JSON text.</summary>
        public static string Save(Workbook wb)
        {
            var root = new JObject
            {
                ["activeSheet"] = (wb.ActiveSheet as Worksheet)?.Name,
                ["sheets"] = new JArray(wb.SheetList.Select(WriteSheet))
            };
            if (wb.NameList.Count > 0)
                root["names"] = new JArray(wb.NameList.Select(n => new JObject { ["name"] = n.Name, ["refersTo"] = n.RefersTo, ["visible"] = n.Visible }));
            if (wb.Links.Count > 0) root["links"] = new JArray(wb.Links);
            var props = new JObject(); foreach (var p in wb.BuiltinProps.List) if (p.Value != null) props[p.Name] = JToken.FromObject((object)p.Value);
            if (props.Count > 0) root["properties"] = props;
            var custom = new JObject(); foreach (var p in wb.CustomProps.List) custom[p.Name] = p.Value == null ? JValue.CreateNull() : JToken.FromObject((object)p.Value);
            if (custom.Count > 0) root["customProperties"] = custom;
            return root.ToString(Formatting.Indented);
        }

        private static JObject WriteSheet(Worksheet ws)
        {
            var js = new JObject { ["name"] = ws.Name };
            if (ws.Visible != XlSheetVisibility.xlSheetVisible) js["visible"] = (int)ws.Visible;
            if (!(ws.Tab.Color is bool)) js["tabColor"] = Convert.ToDouble((object)ws.Tab.Color);
            var cells = new JObject();
            foreach (var p in ws.StoredPositions().OrderBy(p => p.r).ThenBy(p => p.c))
            {
                var t = WriteCell(ws.GetCell(p.r, p.c, false));
                if (t != null) cells[A1.Cell(p.r, p.c, false, false)] = t;
            }
            js["cells"] = cells;
            if (ws.RowHeights.Count > 0) js["rowHeights"] = new JObject(ws.RowHeights.OrderBy(k => k.Key).Select(k => new JProperty(k.Key.ToString(CultureInfo.InvariantCulture), k.Value)));
            if (ws.ColumnWidths.Count > 0) js["columnWidths"] = new JObject(ws.ColumnWidths.OrderBy(k => k.Key).Select(k => new JProperty(A1.ColumnName(k.Key), k.Value)));
            if (ws.HiddenRows.Count > 0) js["hiddenRows"] = new JArray(ws.HiddenRows.OrderBy(x => x));
            if (ws.HiddenColumns.Count > 0) js["hiddenColumns"] = new JArray(ws.HiddenColumns.OrderBy(x => x).Select(A1.ColumnName));
            if (ws.Merged.Count > 0) js["merged"] = new JArray(ws.Merged.Select(m => A1.Area(m, false, false)));
            if (ws.AutoFilter != null) js["autoFilter"] = A1.Area(ws.AutoFilter.Range.First, false, false);
            if (ws.HyperlinkList.Count > 0)
                js["hyperlinks"] = new JArray(ws.HyperlinkList.Select(h => new JObject { ["cell"] = A1.Area(h.Where, false, false), ["address"] = h.Address, ["subAddress"] = h.SubAddress, ["text"] = h.TextToDisplay }));
            if (ws.Tables.Count > 0) js["tables"] = new JArray(ws.Tables.Select(t => new JObject { ["name"] = t.Name, ["range"] = A1.Area(t.Area, false, false) }));
            if (ws.Pivots.Count > 0) js["pivotTables"] = new JArray(ws.Pivots.Select(t => new JObject { ["name"] = t.Name, ["range"] = A1.Area(t.Area, false, false) }));
            if (ws.Queries.Count > 0) js["queryTables"] = new JArray(ws.Queries.Select(t => new JObject { ["name"] = t.Name, ["connection"] = Convert.ToString((object)t.Connection), ["range"] = A1.Area(t.Area, false, false) }));
            if (!string.IsNullOrEmpty(ws.PageSetup.PrintArea)) js["printArea"] = ws.PageSetup.PrintArea;
            if (ws.LastSelection != null) js["selection"] = ws.LastSelection.MakeAddress(false, false, XlReferenceStyle.xlA1, false);
            WriteSheetObjects(ws, js);
            return js;
        }

        private static JToken Value(object v)
        {
            switch (v)
            {
                case null: return null;
                case double d: return new JValue(d);
                case bool b: return new JValue(b);
                case DateTime dt: return null;
                default: return new JValue(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        private static JToken WriteCell(CellData c)
        {
            var d = new CellData();
            var o = new JObject();
            if (c.Value is int err) o["e"] = ErrorValues.Text(err);
            else if (c.Value is DateTime dt) o["date"] = dt.ToString("o", CultureInfo.InvariantCulture);
            else if (c.Value != null) o["v"] = Value(c.Value);
            if (!string.IsNullOrEmpty(c.Formula)) o["f"] = c.Formula;
            if (c.IsArray) o["array"] = true;
            if (c.NumberFormat != d.NumberFormat) o["nf"] = c.NumberFormat;
            var f = new JObject();
            if (c.Bold) f["bold"] = true;
            if (c.Italic) f["italic"] = true;
            if (c.Strikethrough) f["strike"] = true;
            if (c.Superscript) f["sup"] = true;
            if (c.Subscript) f["sub"] = true;
            if (c.FontSize != d.FontSize) f["size"] = c.FontSize;
            if (c.FontName != d.FontName) f["name"] = c.FontName;
            if (c.FontColor != d.FontColor) f["color"] = c.FontColor;
            if (c.FontColorIndex != d.FontColorIndex && c.FontColor == d.FontColor) f["colorIndex"] = c.FontColorIndex;
            if (c.Underline != d.Underline) f["underline"] = c.Underline;
            if (f.Count > 0) o["font"] = f;
            if (c.Pattern != d.Pattern || c.FillColor != d.FillColor)
            {
                var fill = new JObject { ["pattern"] = c.Pattern };
                if (c.Pattern != (int)XlPattern.xlPatternNone) fill["color"] = c.FillColor;
                if (c.PatternColor != 0) fill["patternColor"] = c.PatternColor;
                o["fill"] = fill;
            }
            var b = new JObject();
            foreach (var (key, index) in Edges)
            {
                var e = c.Border((int)index, false);
                if (e != null && e.LineStyle != (int)XlLineStyle.xlLineStyleNone)
                    b[key] = new JObject { ["style"] = e.LineStyle, ["weight"] = e.Weight, ["color"] = e.Color };
            }
            if (b.Count > 0) o["borders"] = b;
            if (c.HAlign != d.HAlign) o["ha"] = c.HAlign;
            if (c.VAlign != d.VAlign) o["va"] = c.VAlign;
            if (c.IndentLevel != 0) o["indent"] = c.IndentLevel;
            if (c.WrapText) o["wrap"] = true;
            if (c.Style != d.Style) o["style"] = c.Style;
            if (c.ValidationType >= 0) o["validation"] = c.ValidationType;
            if (c.FormatConditionCount > 0) o["formatConditions"] = c.FormatConditionCount;
            if (c.Comment != null) { o["comment"] = c.Comment.Text; if (c.Comment.Author != "") o["commentAuthor"] = c.Comment.Author; }
            if (o.Count == 0) return null;
            if (o.Count == 1 && o["v"] != null) return o["v"];
            return o;
        }
    }
}
