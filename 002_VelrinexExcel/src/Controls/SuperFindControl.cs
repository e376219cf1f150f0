/*
 * Builds a side panel that collects a search term, a category, an operator and options, and passes
 * them to the SuperFindService method chosen by category. It then lists the results it gets back.
 * Initialize must supply the service first; until then Find does nothing. Changing the category
 * refills the operator list and enables only the options that category uses, and the chosen
 * operator decides whether the second value box is live. Selecting a result activates its
 * worksheet, looking in the active workbook first and then in every open workbook, and selects the
 * result's cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The Super Find side panel: a search term, a category with its operator, the options the
    /// search takes, and a list of results; choosing a result selects its cell.
    /// </summary>
    public class SuperFindControl : UserControl
    {
        /// <summary>
        /// Null until Initialize runs; RunSearch checks for this and returns instead of throwing.
        /// </summary>
        private SuperFindService _service;

        private readonly TextBox _searchBox;
        /// <summary>
        /// Starts disabled; only UpdateSecondBox enables it, and only for the between rules.
        /// </summary>
        private readonly TextBox _secondBox;
        private readonly ComboBox _categoryCombo;
        private readonly ComboBox _operatorCombo;
        private readonly CheckBox _matchCaseCheck;
        private readonly CheckBox _inTextCheck;
        private readonly CheckBox _inFormulasCheck;
        private readonly CheckBox _inCommentsCheck;
        private readonly CheckBox _inNotesCheck;
        private readonly ComboBox _lookInCombo;
        private readonly Button _findButton;
        private readonly Label _statusLabel;
        /// <summary>
        /// Each row's Tag holds its FindResult, which the selection handler reads back to navigate.
        /// </summary>
        private readonly ListView _resultsList;

        public SuperFindControl()
        {
            Size = new Size(320, 600);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;
            // Inputs anchored this way widen with the panel while their left edge stays fixed.
            const AnchorStyles TopWide = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Controls.Add(new Label { Text = "Find", Left = 8, Top = 11, Width = 60 });
            _searchBox = new TextBox { Name = "searchBox", Left = 72, Top = 8, Width = 240, Anchor = TopWide };
            Controls.Add(new Label { Text = "and", Left = 8, Top = 39, Width = 60 });
            _secondBox = new TextBox { Name = "secondBox", Left = 72, Top = 36, Width = 240, Anchor = TopWide, Enabled = false };

            Controls.Add(new Label { Text = "Category", Left = 8, Top = 67, Width = 60 });
            _categoryCombo = new ComboBox { Name = "categoryCombo", Left = 72, Top = 64, Width = 240, Anchor = TopWide, DropDownStyle = ComboBoxStyle.DropDownList };
            // ExploreMode has no search behind it, so it is not offered.
            foreach (SearchCategory category in Enum.GetValues(typeof(SearchCategory)))
            {
                if (category != SearchCategory.ExploreMode)
                    _categoryCombo.Items.Add(category);
            }
            Controls.Add(new Label { Text = "Rule", Left = 8, Top = 95, Width = 60 });
            _operatorCombo = new ComboBox { Name = "operatorCombo", Left = 72, Top = 92, Width = 240, Anchor = TopWide, DropDownStyle = ComboBoxStyle.DropDownList };

            _matchCaseCheck = new CheckBox { Name = "matchCaseCheck", Text = "Match case", Left = 8, Top = 120, Width = 150 };
            // Cell text and Formulas start checked, so a plain text search covers both. Search
            // turns these four boxes into TextSearchScope flags.
            _inTextCheck = new CheckBox { Text = "Cell text", Left = 8, Top = 144, Width = 75, Checked = true };
            _inFormulasCheck = new CheckBox { Text = "Formulas", Left = 84, Top = 144, Width = 75, Checked = true };
            _inCommentsCheck = new CheckBox { Text = "Comments", Left = 160, Top = 144, Width = 80 };
            _inNotesCheck = new CheckBox { Text = "Notes", Left = 242, Top = 144, Width = 70 };

            Controls.Add(new Label { Text = "Look in", Left = 8, Top = 175, Width = 60 });
            // The texts are the ones SuperFindService reads; anything else means the active sheet.
            _lookInCombo = new ComboBox { Name = "lookInCombo", Left = 72, Top = 172, Width = 240, Anchor = TopWide, DropDownStyle = ComboBoxStyle.DropDownList };
            _lookInCombo.Items.AddRange(new object[] { "Active sheet", "Selected sheet(s)", "Active workbook", "All open workbooks" });
            // Index 2 is "Active workbook", the default scope.
            _lookInCombo.SelectedIndex = 2;

            // Anchored to the right so the button follows the panel's right edge as it widens.
            _findButton = new Button { Name = "findButton", Text = "Find", Left = 232, Top = 202, Width = 80, Height = 26, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _statusLabel = new Label { Name = "statusLabel", Left = 8, Top = 208, Width = 216, Anchor = TopWide, ForeColor = Color.DimGray };

            // Single, full-row selection makes each click pick exactly one result. HideSelection
            // is false so the row stays highlighted after focus moves to the sheet.
            _resultsList = new ListView
            {
                Name = "resultsList",
                Left = 8, Top = 236, Width = 304, Height = 356,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            _resultsList.Columns.Add("Sheet", 70);
            _resultsList.Columns.Add("Cell", 50);
            _resultsList.Columns.Add("Match", 60);
            _resultsList.Columns.Add("Context", 120);

            Controls.AddRange(new Control[]
            {
                _searchBox, _secondBox, _categoryCombo, _operatorCombo, _matchCaseCheck,
                _inTextCheck, _inFormulasCheck, _inCommentsCheck, _inNotesCheck,
                _lookInCombo, _findButton, _statusLabel, _resultsList
            });

            // The handlers are attached before the last line sets SelectedIndex, so that
            // assignment runs CategoryChanged and fills the operator list for the first category.
            _categoryCombo.SelectedIndexChanged += (s, e) => CategoryChanged();
            _operatorCombo.SelectedIndexChanged += (s, e) => UpdateSecondBox();
            _findButton.Click += (s, e) => RunSearch();
            _searchBox.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps the text box from also handling the Enter key.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunSearch(); }
            };
            _resultsList.SelectedIndexChanged += (s, e) =>
            {
                // The event also fires when the selection becomes empty, for example while the
                // list is cleared, so the count check skips that case.
                if (_resultsList.SelectedItems.Count > 0)
                    GoToResult(_resultsList.SelectedItems[0].Tag as SuperFindService.FindResult);
            };

            // Index 0 is the first category in Enum.GetValues order, leaving out ExploreMode.
            _categoryCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Connects the panel to the search service it runs on
        /// </summary>
        public void Initialize(SuperFindService service)
        {
            // A null service throws here, so after Initialize the panel always has a service.
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// The cast needs a selected item. The constructor selects index 0, and a DropDownList
        /// combo cannot be cleared by typing.
        /// </summary>
        private SearchCategory SelectedCategory => (SearchCategory)_categoryCombo.SelectedItem;

        /// <summary>
        /// The operator enum of a category, or null when its search takes none.
        /// </summary>
        private static Type OperatorType(SearchCategory category)
        {
            // Categories that Search handles without an operator, such as Notes or Charts, fall to
            // default and get no operator list.
            switch (category)
            {
                case SearchCategory.Text: return typeof(TextSearchOperator);
                case SearchCategory.Values: return typeof(ValueSearchOperator);
                case SearchCategory.Dates: return typeof(DateSearchOperator);
                case SearchCategory.Formulas: return typeof(FormulaSearchOperator);
                case SearchCategory.Formats: return typeof(FormatSearchOperator);
                case SearchCategory.Data: return typeof(DataSearchOperator);
                case SearchCategory.Ranges: return typeof(RangesSearchOperator);
                case SearchCategory.Comments: return typeof(CommentsSearchOperator);
                default: return null;
            }
        }

        private void CategoryChanged()
        {
            // Clearing first means a category without operators leaves the combo empty.
            // SelectedItem is then null, and UpdateSecondBox disables the second box.
            _operatorCombo.Items.Clear();
            Type operatorType = OperatorType(SelectedCategory);
            if (operatorType != null)
            {
                foreach (object op in Enum.GetValues(operatorType))
                    _operatorCombo.Items.Add(op);
                // Selecting the first operator makes Search's cast to the category's operator enum
                // valid.
                _operatorCombo.SelectedIndex = 0;
            }
            _operatorCombo.Enabled = operatorType != null;

            // Case and the parts of a cell to search apply to text searches only.
            bool isText = SelectedCategory == SearchCategory.Text;
            _matchCaseCheck.Enabled = isText;
            _inTextCheck.Enabled = _inFormulasCheck.Enabled = _inCommentsCheck.Enabled = _inNotesCheck.Enabled = isText;
            // Called directly because a category without operators sets no new selection, so the
            // operator handler may not run.
            UpdateSecondBox();
        }

        /// <summary>
        /// The second value is used only by the between rules of number and date searches.
        /// </summary>
        private void UpdateSecondBox()
        {
            object op = _operatorCombo.SelectedItem;
            // Only ValueSearchOperator.Between and DateSearchOperator.Between or NotBetween
            // qualify. Both pattern tests are false when op is null or belongs to another enum.
            _secondBox.Enabled = (op is ValueSearchOperator v && v == ValueSearchOperator.Between)
                || (op is DateSearchOperator d && (d == DateSearchOperator.Between || d == DateSearchOperator.NotBetween));
        }

        private void RunSearch()
        {
            if (_service == null)
                return;

            // The wait cursor is restored in finally, even when the service throws.
            Cursor = Cursors.WaitCursor;
            try
            {
                string error;
                // A null list, from a bad number or an unhandled category, is shown as zero
                // results. Any error message then replaces the count that ShowResults wrote.
                List<SuperFindService.FindResult> results = Search(out error);
                ShowResults(results ?? new List<SuperFindService.FindResult>());
                if (error != null)
                    _statusLabel.Text = error;
            }
            catch (Exception ex)
            {
                // Exceptions from the service or the operator casts end up in the status line
                // instead of propagating out of the click or key handler.
                _statusLabel.Text = "Search failed: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Calls the service's search for the chosen category with the panel's options.
        /// </summary>
        private List<SuperFindService.FindResult> Search(out string error)
        {
            error = null;
            string term = _searchBox.Text;
            string lookIn = _lookInCombo.SelectedItem as string;
            // allSheets is false so that the Look in choice decides which sheets are searched.
            const bool allSheets = false;
            object op = _operatorCombo.SelectedItem;

            switch (SelectedCategory)
            {
                case SearchCategory.Text:
                    // Starts with no flags, so with every box unchecked the service receives an
                    // empty scope.
                    var scope = (TextSearchScope)0;
                    if (_inTextCheck.Checked) scope |= TextSearchScope.Text;
                    if (_inFormulasCheck.Checked) scope |= TextSearchScope.Formulas;
                    if (_inCommentsCheck.Checked) scope |= TextSearchScope.Comments;
                    if (_inNotesCheck.Checked) scope |= TextSearchScope.Notes;
                    return _service.SearchText(term, (TextSearchOperator)op, _matchCaseCheck.Checked, scope, lookIn, allSheets);

                case SearchCategory.Values:
                    double value1, value2;
                    // Numbers are parsed with the current culture and NumberStyles.Any, so under
                    // en-US "1,234.5" reads as 1234.5. A first number that does not parse stops
                    // the search with a message.
                    if (!double.TryParse(term, NumberStyles.Any, CultureInfo.CurrentCulture, out value1))
                    {
                        error = "Enter a number to find.";
                        return null;
                    }
                    // A second number that does not parse is passed as null. The panel does not
                    // check whether the operator needs it.
                    bool hasValue2 = double.TryParse(_secondBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out value2);
                    return _service.SearchValues((ValueSearchOperator)op, value1, hasValue2 ? value2 : (double?)null, lookIn, allSheets);

                case SearchCategory.Dates:
                    DateTime date1, date2;
                    // Unlike numbers, dates that do not parse are not an error here; each goes to
                    // SearchDates as null.
                    bool hasDate1 = DateTime.TryParse(term, CultureInfo.CurrentCulture, DateTimeStyles.None, out date1);
                    bool hasDate2 = DateTime.TryParse(_secondBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date2);
                    return _service.SearchDates((DateSearchOperator)op, hasDate1 ? date1 : (DateTime?)null, hasDate2 ? date2 : (DateTime?)null, lookIn, allSheets);

                case SearchCategory.Formulas:
                    return _service.SearchFormulas((FormulaSearchOperator)op, term, lookIn, allSheets);
                case SearchCategory.Formats:
                    return _service.SearchFormats((FormatSearchOperator)op, term, lookIn, allSheets);
                case SearchCategory.Data:
                    // Data and Ranges search by operator alone, so the term is not passed.
                    return _service.SearchData((DataSearchOperator)op, lookIn, allSheets);
                case SearchCategory.Ranges:
                    return _service.SearchRanges((RangesSearchOperator)op, lookIn, allSheets);
                case SearchCategory.Comments:
                    return _service.SearchComments((CommentsSearchOperator)op, term, lookIn, allSheets);
                case SearchCategory.Notes:
                    return _service.SearchNotes(term, lookIn, allSheets);
                case SearchCategory.NumericInputs:
                    return _service.SearchNumericInputs(lookIn, allSheets);
                case SearchCategory.Charts:
                    return _service.SearchCharts(lookIn, allSheets);
                case SearchCategory.Sparklines:
                    return _service.SearchSparklines(lookIn, allSheets);
                case SearchCategory.Shapes:
                    return _service.SearchShapes(lookIn, allSheets);
                case SearchCategory.Hyperlinks:
                    return _service.SearchHyperlinks(term, lookIn, allSheets);
                // A category without a case here returns null, which RunSearch shows as zero
                // results.
                default:
                    return null;
            }
        }

        private void ShowResults(List<SuperFindService.FindResult> results)
        {
            // BeginUpdate and EndUpdate hold off repainting while the list is rebuilt.
            _resultsList.BeginUpdate();
            _resultsList.Items.Clear();
            foreach (var result in results)
            {
                // Null fields become empty strings so every row fills its four columns.
                var item = new ListViewItem(new[] { result.SheetName ?? "", result.CellAddress ?? "", result.MatchType ?? "", result.Context ?? "" })
                {
                    Tag = result
                };
                _resultsList.Items.Add(item);
            }
            _resultsList.EndUpdate();
            // One result reads "1 result", and any other count reads, for example, "0 results" or
            // "12 results".
            _statusLabel.Text = results.Count == 1 ? "1 result" : results.Count + " results";
        }

        /// <summary>
        /// Activates the result's sheet and selects its cell. The sheet is looked up in the active
        /// workbook first, then in the other open workbooks.
        /// </summary>
        private void GoToResult(SuperFindService.FindResult result)
        {
            if (result == null || string.IsNullOrEmpty(result.SheetName))
                return;

            // Any exception from the COM calls, such as activating a sheet or parsing an address,
            // is swallowed, so a click on a result never raises.
            try
            {
                // When the add-in or its application is not available, navigation does nothing.
                Excel.Application app = Globals.ThisAddIn?.ExcelApplication;
                if (app == null)
                    return;

                // Looking in the active workbook first means a sheet name shared by several
                // workbooks resolves to the one the user is in.
                Excel.Worksheet sheet = FindSheet(app.ActiveWorkbook, result.SheetName);
                if (sheet == null)
                {
                    foreach (Excel.Workbook wb in app.Workbooks)
                    {
                        sheet = FindSheet(wb, result.SheetName);
                        if (sheet != null)
                        {
                            // The workbook that holds the sheet is activated before the sheet
                            // itself is activated below.
                            wb.Activate();
                            break;
                        }
                    }
                }
                if (sheet == null)
                    return;

                sheet.Activate();
                // Results for whole objects (charts, shapes, names) may carry no cell address.
                if (!string.IsNullOrEmpty(result.CellAddress))
                    sheet.Range[result.CellAddress].Select();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only worksheets can match, so chart sheets in Sheets are skipped. Names are compared
        /// without regard to case.
        /// </summary>
        private static Excel.Worksheet FindSheet(Excel.Workbook workbook, string sheetName)
        {
            if (workbook == null)
                return null;
            foreach (object sheet in workbook.Sheets)
            {
                if (sheet is Excel.Worksheet ws && string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    return ws;
            }
            return null;
        }
    }
}
