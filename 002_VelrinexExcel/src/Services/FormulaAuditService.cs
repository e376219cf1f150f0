using System;
using System.Collections.Generic;
using System.Text;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Formula dependency tracing: finds the cell references in formula text
    /// </summary>
    public partial class FormulaAuditService
    {
        private const int MaxColumn = 16384;     // XFD
        private const int MaxRow = 1048576;

        /// <summary>
        /// One reference found in a formula
        /// </summary>
        public class FormulaReference
        {
            /// <summary>
            /// A1-style address ("A1", "$A$1:B5", "A:C" or "1:5"); may hold $ markers
            /// </summary>
            public string Address { get; set; }

            /// <summary>
            /// Sheet the reference points to; null when it is on the formula's own sheet
            /// </summary>
            public string SheetName { get; set; }

            /// <summary>
            /// True when the reference points into another workbook ([Book.xlsx]Sheet!A1)
            /// </summary>
            public bool IsExternal { get; set; }
        }

        /// <summary>
        /// Parses the cell and range references out of an A1-style formula. Text in string
        /// literals, function names (LOG10) and defined or table names are not references.
        /// With expandRanges false a range comes back as one reference ("A1:B5"); with true it
        /// comes back as one reference per cell (whole rows and columns stay as they are).
        /// </summary>
        public static IEnumerable<FormulaReference> ParseFormulaReferences(string formula, bool expandRanges)
        {
            foreach (FormulaReference reference in ParseReferences(formula))
            {
                int colon = reference.Address.IndexOf(':');
                int r1, c1, r2, c2;
                // Cells are handed out one at a time, so a large range costs no memory up front.
                if (!expandRanges || colon < 0
                    || !TryParseCell(reference.Address.Substring(0, colon), out r1, out c1)
                    || !TryParseCell(reference.Address.Substring(colon + 1), out r2, out c2))
                {
                    yield return reference;
                    continue;
                }
                for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                    for (int c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
                        yield return new FormulaReference { Address = ColumnLetters(c) + r, SheetName = reference.SheetName, IsExternal = reference.IsExternal };
            }
        }

        private static List<FormulaReference> ParseReferences(string formula)
        {
            var result = new List<FormulaReference>();
            if (string.IsNullOrEmpty(formula))
                return result;

            string f = formula;
            int i = 0;
            while (i < f.Length)
            {
                char ch = f[i];

                if (ch == '"')
                {
                    // String literal; "" is an escaped quote inside it.
                    i++;
                    while (i < f.Length)
                    {
                        if (f[i] == '"')
                        {
                            if (i + 1 < f.Length && f[i + 1] == '"') { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    i++;
                    continue;
                }

                if (ch == '\'')
                {
                    // Quoted sheet name ('My Sheet'!A1, '[Book 1.xlsx]Sheet'!A1); '' is an escaped quote.
                    var sb = new StringBuilder();
                    i++;
                    while (i < f.Length)
                    {
                        if (f[i] == '\'')
                        {
                            if (i + 1 < f.Length && f[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            break;
                        }
                        sb.Append(f[i]);
                        i++;
                    }
                    i++;
                    if (i < f.Length && f[i] == '!')
                    {
                        string sheet = sb.ToString();
                        bool external = false;
                        int close = sheet.LastIndexOf(']');
                        if (sheet.IndexOf('[') >= 0 && close >= 0)
                        {
                            external = true;
                            sheet = sheet.Substring(close + 1);
                        }
                        i = ReadQualifiedReference(f, i + 1, sheet, external, result);
                    }
                    continue;
                }

                if (ch == '[')
                {
                    // Either a workbook prefix ([Book.xlsx]Sheet1!A1) or a table column (Table1[Col]).
                    int end = SkipBrackets(f, i);
                    int nameEnd = ReadName(f, end);
                    if (nameEnd > end && nameEnd < f.Length && f[nameEnd] == '!')
                    {
                        string sheet = f.Substring(end, nameEnd - end);
                        i = ReadQualifiedReference(f, nameEnd + 1, sheet, true, result);
                    }
                    else
                    {
                        i = end;
                    }
                    continue;
                }

                if (IsNameChar(ch))
                {
                    int end = ReadName(f, i);
                    if (end < f.Length && f[end] == '!')
                    {
                        // Unquoted sheet name.
                        i = ReadQualifiedReference(f, end + 1, f.Substring(i, end - i), false, result);
                        continue;
                    }
                    i = TryReadReference(f, i, null, false, result);
                    continue;
                }

                i++;
            }
            return result;
        }

        /// <summary>
        /// Reads the reference after "Sheet!" and returns the index after it.
        /// </summary>
        private static int ReadQualifiedReference(string f, int start, string sheet, bool external, List<FormulaReference> result)
        {
            if (start >= f.Length || !IsNameChar(f[start]))
                return start;
            return TryReadReference(f, start, sheet, external, result);
        }

        /// <summary>
        /// Reads one name-like token at start; adds it when it is a cell, range, whole-row or
        /// whole-column reference. Returns the index after what was consumed.
        /// </summary>
        private static int TryReadReference(string f, int start, string sheet, bool external, List<FormulaReference> result)
        {
            int end = ReadName(f, start);
            string first = f.Substring(start, end - start);

            // A token followed by "(" is a function name (LOG10, ATAN2), one followed by "[" a table name.
            if (end < f.Length && (f[end] == '(' || f[end] == '['))
                return end;

            int second = end + 1;
            int secondEnd = (end < f.Length && f[end] == ':' && second < f.Length && IsNameChar(f[second])) ? ReadName(f, second) : -1;
            string last = secondEnd > 0 ? f.Substring(second, secondEnd - second) : null;
            if (last != null && secondEnd < f.Length && (f[secondEnd] == '(' || f[secondEnd] == '['))
                last = null;

            int row, col;
            // A1:B5, A:C (whole columns) and 1:5 (whole rows).
            bool isRange = last != null
                && ((TryParseCell(first, out row, out col) && TryParseCell(last, out row, out col))
                    || (TryParseColumn(first) && TryParseColumn(last))
                    || (TryParseRow(first) && TryParseRow(last)));
            if (isRange)
            {
                result.Add(new FormulaReference { Address = first + ":" + last, SheetName = sheet, IsExternal = external });
                return secondEnd;
            }
            if (TryParseCell(first, out row, out col))
                result.Add(new FormulaReference { Address = first, SheetName = sheet, IsExternal = external });
            return end;
        }

        /// <summary>
        /// Parses "A1" / "$A$1" into row and column, within Excel's grid.
        /// </summary>
        private static bool TryParseCell(string token, out int row, out int col)
        {
            row = 0; col = 0;
            int i = 0;
            if (i < token.Length && token[i] == '$') i++;
            int letters = i;
            while (i < token.Length && IsAsciiLetter(token[i])) i++;
            if (i == letters || i - letters > 3) return false;
            col = ColumnNumber(token.Substring(letters, i - letters));
            if (i < token.Length && token[i] == '$') i++;
            int digits = i;
            while (i < token.Length && char.IsDigit(token[i])) i++;
            if (i == digits || i != token.Length) return false;
            return int.TryParse(token.Substring(digits), out row) && row >= 1 && row <= MaxRow && col <= MaxColumn;
        }

        private static bool TryParseColumn(string token)
        {
            string t = token.StartsWith("$") ? token.Substring(1) : token;
            if (t.Length == 0 || t.Length > 3) return false;
            foreach (char ch in t)
                if (!IsAsciiLetter(ch)) return false;
            return ColumnNumber(t) <= MaxColumn;
        }

        private static bool TryParseRow(string token)
        {
            int row;
            string t = token.StartsWith("$") ? token.Substring(1) : token;
            if (t.Length == 0) return false;
            foreach (char ch in t)
                if (!char.IsDigit(ch)) return false;
            return int.TryParse(t, out row) && row >= 1 && row <= MaxRow;
        }

        private static int ColumnNumber(string letters)
        {
            int col = 0;
            foreach (char ch in letters)
                col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return col;
        }

        private static string ColumnLetters(int col)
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

        /// <summary>
        /// Returns the index after a run of name characters (letters, digits, _, ., \, $).
        /// </summary>
        private static int ReadName(string f, int start)
        {
            int i = start;
            while (i < f.Length && (IsNameChar(f[i]) || f[i] == '.'))
                i++;
            return i;
        }

        /// <summary>
        /// Returns the index after the bracket group that opens at start (nested groups included).
        /// </summary>
        private static int SkipBrackets(string f, int start)
        {
            int depth = 0;
            int i = start;
            while (i < f.Length)
            {
                if (f[i] == '[') depth++;
                else if (f[i] == ']' && --depth == 0) return i + 1;
                i++;
            }
            return i;
        }

        private static bool IsNameChar(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_' || ch == '\\' || ch == '$';
        }

        private static bool IsAsciiLetter(char ch)
        {
            return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
        }
    }
}
