using System;
using System.Collections.Generic;
using System.Text;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Formula dependency tracing: finds the cell references in formula text
    /// </summary>
    public partial class FormulaAuditService
    {
        private const int MaxColumn = 16384;     // XFD
        private const int MaxRow = 1048576;

        private readonly Excel.Application _excelApp;
        private Excel.Range _lastAuditedCell;

        public FormulaAuditService(Excel.Application excelApp)
        {
            _excelApp = excelApp;
        }

        /// <summary>
        /// When on, selecting a cell draws the arrows from its precedents
        /// </summary>
        public bool IsAutoTracePrecedentsEnabled { get; set; }

        /// <summary>
        /// When on, selecting a cell draws the arrows to its dependents
        /// </summary>
        public bool IsAutoTraceDependentsEnabled { get; set; }

        /// <summary>
        /// The cells and ranges the cell's formula refers to, on its own and other sheets of its
        /// workbook; references into other workbooks and to missing sheets are left out
        /// </summary>
        public List<Excel.Range> GetPrecedents(Excel.Range cell)
        {
            var result = new List<Excel.Range>();
            try
            {
                Excel.Worksheet ws = cell.Worksheet;
                foreach (FormulaReference reference in ParseFormulaReferences(cell.Formula as string, false))
                {
                    if (reference.IsExternal) continue;
                    Excel.Worksheet target = reference.SheetName == null ? ws : FindSheet(ws.Parent as Excel.Workbook, reference.SheetName);
                    if (target == null) continue;
                    try { result.Add(target.Range[reference.Address, Type.Missing]); } catch (Exception) { }
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// The formula cells of the cell's workbook whose formulas refer to the cell (directly or
        /// through a range that covers it)
        /// </summary>
        public List<Excel.Range> GetDependents(Excel.Range cell)
        {
            var result = new List<Excel.Range>();
            try
            {
                Excel.Worksheet home = cell.Worksheet;
                int row = cell.Row, col = cell.Column;
                foreach (Excel.Worksheet ws in ((Excel.Workbook)home.Parent).Worksheets)
                {
                    foreach (var f in FormulaCells(ws))
                    {
                        foreach (FormulaReference reference in ParseFormulaReferences(f.Formula, false))
                        {
                            if (reference.IsExternal || !string.Equals(reference.SheetName ?? ws.Name, home.Name, StringComparison.OrdinalIgnoreCase)
                                || !Covers(reference.Address, row, col))
                                continue;
                            result.Add((Excel.Range)ws.Cells[f.Row, f.Col]);
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Selects the target (activating its sheet) and remembers the active cell it left as the
        /// last audited cell
        /// </summary>
        public void GoTo(Excel.Range target)
        {
            try
            {
                Excel.Range from = _excelApp.ActiveCell;
                ((Excel._Worksheet)target.Worksheet).Activate();
                target.Select();
                _lastAuditedCell = from;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Goes back to the cell a trace started from; false when there is none
        /// </summary>
        public bool GoToLastAuditedCell()
        {
            if (_lastAuditedCell == null) return false;
            GoTo(_lastAuditedCell);
            return true;
        }

        /// <summary>
        /// Draws the precedent arrows of every formula cell in the range
        /// </summary>
        public void ShowAllPrecedents(Excel.Range range)
        {
            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    try { if (cell.HasFormula is bool && (bool)cell.HasFormula) cell.ShowPrecedents(); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Draws the dependent arrows of every cell in the range
        /// </summary>
        public void ShowAllDependents(Excel.Range range)
        {
            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    try { cell.ShowDependents(); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes the tracer arrows from the sheet
        /// </summary>
        public void ClearArrows(Excel.Worksheet ws)
        {
            try { ws?.ClearArrows(); } catch (Exception) { }
        }

        /// <summary>
        /// Redraws the arrows for the selection's first cell in the directions switched on; with
        /// both off it only clears them
        /// </summary>
        public void AutoTraceOnSelectionChange(Excel.Range target)
        {
            try
            {
                Excel.Range cell = (Excel.Range)target.Cells[1, 1];
                ClearArrows(cell.Worksheet);
                if (IsAutoTracePrecedentsEnabled) ShowAllPrecedents(cell);
                if (IsAutoTraceDependentsEnabled) ShowAllDependents(cell);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks the sheet's formulas: error results and numbers typed into formulas. Returns
        /// one line per finding ("B4: ...")
        /// </summary>
        public List<string> CheckModel(Excel.Worksheet ws)
        {
            var findings = new List<string>();
            try
            {
                foreach (var f in FormulaCells(ws))
                {
                    string address = ColumnLetters(f.Col) + f.Row;
                    if (f.Value is int)
                    {
                        string text = "";
                        try { text = ((Excel.Range)ws.Cells[f.Row, f.Col]).Text as string; } catch (Exception) { }
                        findings.Add(address + ": error " + text);
                    }
                    List<string> numbers = HardCodedNumbers(f.Formula);
                    if (numbers.Count > 0)
                        findings.Add(address + ": hard-coded " + string.Join(", ", numbers) + " in " + f.Formula);
                }
            }
            catch (Exception) { }
            return findings;
        }

        /// <summary>
        /// Replaces each function call in the cell's formula by the value it gives now (a call that
        /// cannot be evaluated is kept, and the calls inside it are tried instead). False when
        /// nothing changed
        /// </summary>
        public bool SimplifyFormula(Excel.Range cell)
        {
            try
            {
                string f = cell.Formula as string;
                if (string.IsNullOrEmpty(f) || f[0] != '=') return false;
                Excel.Worksheet ws = cell.Worksheet;
                var sb = new StringBuilder();
                bool changed = false;
                int i = 0;
                while (i < f.Length)
                {
                    char ch = f[i];
                    if (ch == '"' || ch == '\'')
                    {
                        // String literal or quoted sheet name, copied as it is.
                        int end = i + 1;
                        while (end < f.Length && (f[end] != ch || (end + 1 < f.Length && f[end + 1] == ch && ++end > 0))) end++;
                        end = Math.Min(end + 1, f.Length);
                        sb.Append(f, i, end - i);
                        i = end;
                        continue;
                    }
                    if (IsNameChar(ch))
                    {
                        int end = ReadName(f, i);
                        int close = end < f.Length && f[end] == '(' ? MatchingParen(f, end) : -1;
                        string literal = close > 0 ? Literal(ws.Evaluate(f.Substring(i, close - i + 1))) : null;
                        if (literal != null)
                        {
                            sb.Append(literal);
                            i = close + 1;
                            changed = true;
                            continue;
                        }
                        sb.Append(f, i, end - i);
                        i = end;
                        continue;
                    }
                    sb.Append(ch);
                    i++;
                }
                if (changed) cell.Formula = sb.ToString();
                return changed;
            }
            catch (Exception) { return false; }
        }

        private struct FormulaCell
        {
            public int Row, Col;
            public string Formula;
            public object Value;
        }

        /// <summary>
        /// The formula cells of the sheet's used range
        /// </summary>
        private static List<FormulaCell> FormulaCells(Excel.Worksheet ws)
        {
            var result = new List<FormulaCell>();
            try
            {
                Excel.Range used = ws.UsedRange;
                int row = used.Row, col = used.Column;
                object formulas = used.Formula, values = used.Value2;
                var fa = formulas as object[,];
                var va = values as object[,];
                if (fa == null)
                {
                    // A one-cell used range gives scalars.
                    fa = new object[,] { { formulas } };
                    va = new object[,] { { values } };
                }
                int rl = fa.GetLowerBound(0), cl = fa.GetLowerBound(1);
                for (int r = rl; r <= fa.GetUpperBound(0); r++)
                    for (int c = cl; c <= fa.GetUpperBound(1); c++)
                    {
                        string f = fa[r, c] as string;
                        if (string.IsNullOrEmpty(f) || f[0] != '=') continue;
                        result.Add(new FormulaCell { Row = row + r - rl, Col = col + c - cl, Formula = f, Value = va == null ? null : va[r, c] });
                    }
            }
            catch (Exception) { }
            return result;
        }

        private static Excel.Worksheet FindSheet(Excel.Workbook wb, string name)
        {
            try { return wb.Worksheets[name] as Excel.Worksheet; } catch (Exception) { return null; }
        }

        /// <summary>
        /// True when the reference (cell, range, whole columns or whole rows) covers the cell
        /// </summary>
        private static bool Covers(string address, int row, int col)
        {
            int colon = address.IndexOf(':');
            string first = colon < 0 ? address : address.Substring(0, colon);
            string last = colon < 0 ? address : address.Substring(colon + 1);
            int r1, c1, r2, c2;
            if (TryParseCell(first, out r1, out c1) && TryParseCell(last, out r2, out c2))
                return row >= Math.Min(r1, r2) && row <= Math.Max(r1, r2) && col >= Math.Min(c1, c2) && col <= Math.Max(c1, c2);
            if (TryParseColumn(first) && TryParseColumn(last))
            {
                c1 = ColumnNumber(first.TrimStart('$')); c2 = ColumnNumber(last.TrimStart('$'));
                return col >= Math.Min(c1, c2) && col <= Math.Max(c1, c2);
            }
            if (TryParseRow(first) && TryParseRow(last))
            {
                r1 = int.Parse(first.TrimStart('$')); r2 = int.Parse(last.TrimStart('$'));
                return row >= Math.Min(r1, r2) && row <= Math.Max(r1, r2);
            }
            return false;
        }

        /// <summary>
        /// The number literals typed in a formula (not inside strings, names or references)
        /// </summary>
        private static List<string> HardCodedNumbers(string formula)
        {
            var result = new List<string>();
            int i = 0;
            while (i < formula.Length)
            {
                char ch = formula[i];
                if (ch == '"' || ch == '\'' || ch == '[')
                {
                    int end = ch == '[' ? SkipBrackets(formula, i) : formula.IndexOf(ch, i + 1);
                    i = end < 0 ? formula.Length : end + 1;
                    continue;
                }
                if (IsNameChar(ch))
                {
                    int end = ReadName(formula, i);
                    string token = formula.Substring(i, end - i);
                    // A number is a token of digits that is not a whole-row reference (1:5).
                    bool rowRef = (end < formula.Length && formula[end] == ':') || (i > 0 && formula[i - 1] == ':');
                    double d;
                    if (char.IsDigit(ch) && !rowRef && double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                        result.Add(token);
                    i = end;
                    continue;
                }
                i++;
            }
            return result;
        }

        private static int MatchingParen(string f, int open)
        {
            int depth = 0;
            bool inString = false;
            for (int i = open; i < f.Length; i++)
            {
                if (f[i] == '"') inString = !inString;
                else if (inString) continue;
                else if (f[i] == '(') depth++;
                else if (f[i] == ')' && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// A value as formula text; null for an error, an array or nothing
        /// </summary>
        private static string Literal(object value)
        {
            if (value is double) return ((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            if (value is string) return "\"" + ((string)value).Replace("\"", "\"\"") + "\"";
            return null;
        }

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
