// Stand-in for the Office object model (host code, not project code): the stored state of one cell and A1 address helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>One border edge of a cell.</summary>
    internal sealed class BorderData
    {
        public int LineStyle = (int)XlLineStyle.xlLineStyleNone;
        public int Weight = (int)XlBorderWeight.xlThin;
        public double Color;
        public int ColorIndex = (int)XlColorIndex.xlColorIndexAutomatic;
        public BorderData Clone() => (BorderData)MemberwiseClone();
    }

    /// <summary>What a cell keeps: value, formula, formats, comment.</summary>
    internal sealed class CellData
    {
        public object Value;
        public string Formula;
        public bool IsArray;
        public string NumberFormat = "General";
        public bool Bold, Italic, Strikethrough, Superscript, Subscript;
        public double FontSize = 11;
        public string FontName = "Calibri";
        public double FontColor;
        public int FontColorIndex = (int)XlColorIndex.xlColorIndexAutomatic;
        public int Underline = (int)XlUnderlineStyle.xlUnderlineStyleNone;
        public double FillColor = 16777215;
        public int FillColorIndex = (int)XlColorIndex.xlColorIndexNone;
        public int Pattern = (int)XlPattern.xlPatternNone;
        public double PatternColor;
        public int HAlign = (int)XlHAlign.xlHAlignGeneral;
        public int VAlign = (int)XlVAlign.xlVAlignBottom;
        public int IndentLevel;
        public bool WrapText;
        public string Style = "Normal";
        public int ValidationType = -1;
        public int FormatConditionCount;
        public Dictionary<int, BorderData> Borders = new Dictionary<int, BorderData>();
        public CommentData Comment;

        public bool HasContent => Value != null || !string.IsNullOrEmpty(Formula);

        public BorderData Border(int index, bool create)
        {
            if (Borders.TryGetValue(index, out var b)) return b;
            if (!create) return null;
            b = new BorderData();
            Borders[index] = b;
            return b;
        }

        public CellData Clone()
        {
            var c = (CellData)MemberwiseClone();
            c.Borders = new Dictionary<int, BorderData>();
            foreach (var kv in Borders) c.Borders[kv.Key] = kv.Value.Clone();
            c.Comment = Comment == null ? null : new CommentData { Text = Comment.Text, Author = Comment.Author, Visible = Comment.Visible };
            return c;
        }

        /// <summary>Copies the formats (not value, formula or comment) of another cell.</summary>
        public void CopyFormatsFrom(CellData s)
        {
            var comment = Comment; var value = Value; var formula = Formula; var isArray = IsArray;
            var clone = s.Clone();
            foreach (var f in typeof(CellData).GetFields()) f.SetValue(this, f.GetValue(clone));
            Comment = comment; Value = value; Formula = formula; IsArray = isArray;
        }
    }

    internal sealed class CommentData
    {
        public string Text = "";
        public string Author = "";
        public bool Visible;
    }

    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    internal struct Rect
    {
        public int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long CellCount => (long)Rows * Cols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Intersects(Rect o) => R1 <= o.R2 && o.R1 <= R2 && C1 <= o.C2 && o.C1 <= C2;
        public bool Equals(Rect o) => R1 == o.R1 && R2 == o.R2 && C1 == o.C1 && C2 == o.C2;
    }

    /// <summary>A1 reference helpers.</summary>
    internal static class A1
    {
        public const int MaxRows = 1048576;
        public const int MaxCols = 16384;

        public static string ColumnName(int col)
        {
            var sb = new StringBuilder();
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                col = (col - 1) / 26;
            }
            return sb.ToString();
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        private static readonly Regex CellRx = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");
        private static readonly Regex ColRx = new Regex(@"^\$?([A-Za-z]{1,3})$");
        private static readonly Regex RowRx = new Regex(@"^\$?(\d+)$");

        /// <summary>Splits "Sheet!ref" or "'My sheet'!ref"; sheet is null when absent. A leading '=' is ignored.</summary>
        public static string SplitSheet(string text, out string sheet)
        {
            sheet = null;
            text = text.Trim();
            if (text.StartsWith("=")) text = text.Substring(1);
            int bang = text.LastIndexOf('!');
            if (bang < 0) return text;
            sheet = text.Substring(0, bang);
            if (sheet.StartsWith("'") && sheet.EndsWith("'") && sheet.Length >= 2) sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            int rb = sheet.IndexOf(']');
            if (rb >= 0) sheet = sheet.Substring(rb + 1);
            return text.Substring(bang + 1);
        }

        /// <summary>Parses one area ("A1", "$A$1:B5", "A:C", "3:4"); false when it is not a reference.</summary>
        public static bool TryParseArea(string text, out Rect rect)
        {
            rect = default(Rect);
            var parts = text.Trim().Split(':');
            if (parts.Length == 1)
            {
                var m = CellRx.Match(parts[0]);
                if (!m.Success) return false;
                int c = ColumnNumber(m.Groups[1].Value), r = int.Parse(m.Groups[2].Value);
                if (r < 1 || r > MaxRows || c < 1 || c > MaxCols) return false;
                rect = new Rect(r, c, r, c);
                return true;
            }
            if (parts.Length != 2) return false;
            var m1 = CellRx.Match(parts[0]); var m2 = CellRx.Match(parts[1]);
            if (m1.Success && m2.Success)
            {
                rect = new Rect(int.Parse(m1.Groups[2].Value), ColumnNumber(m1.Groups[1].Value), int.Parse(m2.Groups[2].Value), ColumnNumber(m2.Groups[1].Value));
                return rect.R1 >= 1 && rect.R2 <= MaxRows && rect.C1 >= 1 && rect.C2 <= MaxCols;
            }
            var c1 = ColRx.Match(parts[0]); var c2 = ColRx.Match(parts[1]);
            if (c1.Success && c2.Success)
            {
                rect = new Rect(1, ColumnNumber(c1.Groups[1].Value), MaxRows, ColumnNumber(c2.Groups[1].Value));
                return true;
            }
            var r1 = RowRx.Match(parts[0]); var r2 = RowRx.Match(parts[1]);
            if (r1.Success && r2.Success)
            {
                rect = new Rect(int.Parse(r1.Groups[1].Value), 1, int.Parse(r2.Groups[1].Value), MaxCols);
                return true;
            }
            return false;
        }

        public static string Cell(int r, int c, bool absRow, bool absCol)
            => (absCol ? "$" : "") + ColumnName(c) + (absRow ? "$" : "") + r.ToString(CultureInfo.InvariantCulture);

        public static string Area(Rect a, bool absRow, bool absCol)
        {
            if (a.C1 == 1 && a.C2 == MaxCols)
                return (absRow ? "$" : "") + a.R1 + ":" + (absRow ? "$" : "") + a.R2;
            if (a.R1 == 1 && a.R2 == MaxRows)
                return (absCol ? "$" : "") + ColumnName(a.C1) + ":" + (absCol ? "$" : "") + ColumnName(a.C2);
            string s = Cell(a.R1, a.C1, absRow, absCol);
            if (a.R1 != a.R2 || a.C1 != a.C2) s += ":" + Cell(a.R2, a.C2, absRow, absCol);
            return s;
        }

        public static string R1C1(Rect a)
        {
            string s = "R" + a.R1 + "C" + a.C1;
            if (a.R1 != a.R2 || a.C1 != a.C2) s += ":R" + a.R2 + "C" + a.C2;
            return s;
        }

        public static string QuoteSheet(string name)
            => Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_.]*$") && !CellRx.IsMatch(name) ? name : "'" + name.Replace("'", "''") + "'";

        /// <summary>True when the argument is missing (null, Type.Missing) so the default applies.</summary>
        public static bool IsMissing(object o) => o == null || o == Type.Missing || o is System.Reflection.Missing;

        public static bool Flag(object o, bool dflt)
        {
            if (IsMissing(o)) return dflt;
            try { return Convert.ToBoolean(o, CultureInfo.InvariantCulture); } catch { return dflt; }
        }
    }
}
