// Stand-in for the Office object model (host code, not project code): the Excel Application, its events and small parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetDeactivateEventHandler(object Sh);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_WindowDeactivateEventHandler(Workbook Wb, Window Wn);

    /// <summary>
    /// The Excel application. A new one registers itself as the running "Excel.Application"
    /// (Marshal.GetActiveObject finds it once ComRuntime.Install() ran); Quit unregisters it.
    /// </summary>
    public partial class Application
    {
        private Workbook _activeWorkbook;
        private object _selection;
        private Range _activeCell;
        private object _statusBar = false;

        public Application()
        {
            Workbooks = new Workbooks(this);
            Watches = new Watches();
            CommandBars = new CommandBars(this);
            WorksheetFunction = new WorksheetFunction();
            Microsoft.Office.ComRuntime.RegisterRunning("Excel.Application", this);
        }

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetDeactivateEventHandler SheetDeactivate;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_WindowDeactivateEventHandler WindowDeactivate;

        public string Name => "Microsoft Excel";
        /// <summary>
        /// The version is fixed at "16.0" in this stub, while Excel reports the version that is
        /// actually installed.
        /// </summary>
        public string Version => "16.0";
        public string UserName { get; set; } = Environment.UserName;
        public Workbooks Workbooks { get; }
        public Watches Watches { get; }
        public CommandBars CommandBars { get; }
        public WorksheetFunction WorksheetFunction { get; }
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool DisplayFormulaBar { get; set; } = true;
        public bool DisplayStatusBar { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public XlCutCopyMode CutCopyMode { get; set; }
        /// <summary>No native window here.</summary>
        public int Hwnd => 0;

        /// <summary>The status bar text, or false when Excel shows its own.</summary>
        public dynamic StatusBar
        {
            get => _statusBar;
            set => _statusBar = value is bool b && !b ? (object)false : value;
        }

        public Workbook ActiveWorkbook => _activeWorkbook;
        public dynamic ActiveSheet => _activeWorkbook?.ActiveSheet;
        public Window ActiveWindow => _activeWorkbook?.Window;
        public Sheets Sheets => _activeWorkbook?.Sheets;
        public Sheets Worksheets => _activeWorkbook?.Worksheets;

        /// <summary>The selection: a Range, or a chart/shape object selected by the host.</summary>
        public dynamic Selection
        {
            get
            {
                if (_selection != null) return _selection;
                return ActiveSheet is Worksheet ws ? (ws.LastSelection ?? new Range(ws, new Rect(1, 1, 1, 1))) : null;
            }
        }

        /// <summary>The active cell of the active sheet.</summary>
        public Range ActiveCell
        {
            get
            {
                if (!(ActiveSheet is Worksheet ws)) return null;
                if (_activeCell != null && _activeCell.Sheet == ws) return _activeCell;
                var sel = ws.LastSelection;
                return sel == null ? new Range(ws, new Rect(1, 1, 1, 1)) : new Range(ws, new Rect(sel.First.R1, sel.First.C1, sel.First.R1, sel.First.C1));
            }
        }

        /// <summary>Application.Range["Sheet1!A1"] or Range["A1"] on the active sheet.</summary>
        public RangeIndexer Range => new RangeIndexer((c1, c2) =>
        {
            if (c1 is string s)
            {
                A1.SplitSheet(s, out string sheet);
                Worksheet ws = sheet == null ? ActiveSheet as Worksheet
                    : _activeWorkbook?.SheetList.FirstOrDefault(x => string.Equals(x.Name, sheet, StringComparison.OrdinalIgnoreCase))
                      ?? Workbooks.List.SelectMany(w => w.SheetList).FirstOrDefault(x => string.Equals(x.Name, sheet, StringComparison.OrdinalIgnoreCase));
                if (ws == null) throw new COMException("Method 'Range' of object '_Global' failed", unchecked((int)0x800A03EC));
                return ws.GetRange(s, c2);
            }
            return ((Worksheet)ActiveSheet).GetRange(c1, c2);
        });

        /// <summary>
        /// Does nothing in this stub, so stored cell values stay as they are, while Excel's
        /// Calculate recalculates all open workbooks.
        /// </summary>
        public void Calculate() { }

        /// <summary>Closes everything and stops being the running application.</summary>
        public void Quit()
        {
            // Drops each workbook without raising WorkbookBeforeClose or asking about unsaved
            // changes, whereas Excel's Quit raises that event and prompts for unsaved workbooks
            // unless DisplayAlerts is false.
            foreach (var wb in Workbooks.List.ToList()) RemoveWorkbook(wb);
            Microsoft.Office.ComRuntime.UnregisterRunning("Excel.Application", this);
        }

        // ---- what the model calls to change state and raise events ----

        internal void SetSelection(object selection, Range activeCell)
        {
            _selection = selection is Range ? null : selection;
            if (selection is Range r)
            {
                r.Sheet.LastSelection = r;
                _activeCell = activeCell;
                if (EnableEvents) SheetSelectionChange?.Invoke(r.Sheet, r);
            }
        }

        /// <summary>Selects a chart, shape or other object (used by the chart part of the stand-in and the host).</summary>
        public void SelectObject(object selection) => _selection = selection;

        internal void SetActiveCell(Range cell) => _activeCell = cell;

        internal void OnSheetChange(Worksheet ws, Range target)
        {
            if (ws.Workbook != null) ws.Workbook.Saved = false;
            if (EnableEvents) SheetChange?.Invoke(ws, target);
        }

        internal void OnSheetActivate(Worksheet ws)
        {
            _selection = null;
            if (EnableEvents) SheetActivate?.Invoke(ws);
        }

        internal void OnSheetDeactivate(Worksheet ws)
        {
            if (EnableEvents) SheetDeactivate?.Invoke(ws);
        }

        internal void ActivateWorkbook(Workbook wb)
        {
            if (_activeWorkbook == wb) return;
            var old = _activeWorkbook;
            _activeWorkbook = wb;
            _selection = null;
            if (!EnableEvents) return;
            if (old != null) WindowDeactivate?.Invoke(old, old.Window);
            WorkbookActivate?.Invoke(wb);
            WindowActivate?.Invoke(wb, wb.Window);
        }

        internal void OnNewWorkbook(Workbook wb)
        {
            if (EnableEvents) NewWorkbook?.Invoke(wb);
        }

        internal void OnWorkbookOpen(Workbook wb)
        {
            if (EnableEvents) WorkbookOpen?.Invoke(wb);
        }

        /// <summary>True when a handler cancelled the save.</summary>
        internal bool OnWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return cancel;
        }

        /// <summary>True when a handler cancelled the close.</summary>
        internal bool OnWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal void RemoveWorkbook(Workbook wb)
        {
            Workbooks.List.Remove(wb);
            if (_activeWorkbook != wb) return;
            if (EnableEvents) WindowDeactivate?.Invoke(wb, wb.Window);
            _activeWorkbook = null;
            _selection = null;
            _activeCell = null;
            var next = Workbooks.List.LastOrDefault();
            if (next != null) ActivateWorkbook(next);
        }
    }

    /// <summary>The worksheet functions the code calls.</summary>
    public class WorksheetFunction
    {
        /// <summary>True when the value (or a range's first cell) is an Excel error.</summary>
        public bool IsError(object Arg1)
        {
            object v = Arg1 is Range r ? (object)r.ItemAt(1, 1).Value : Arg1;
            return v is int;
        }
    }

    public class Watch
    {
        private readonly Watches _owner;
        internal Watch(Watches owner, object source) { _owner = owner; Source = source; }
        public dynamic Source { get; }
        public void Delete() => _owner.List.Remove(this);
    }

    /// <summary>The Watch Window entries.</summary>
    public class Watches : IEnumerable
    {
        internal readonly List<Watch> List = new List<Watch>();
        public int Count => List.Count;
        public Watch this[object Index] => List[Convert.ToInt32(Index) - 1];
        public Watch Add(object Source) { var w = new Watch(this, Source); List.Add(w); return w; }
        public void Delete() => List.Clear();
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    /// <summary>Command bars: ExecuteMso runs the few built-in commands the code uses and records every call.</summary>
    public class CommandBars
    {
        private readonly Application _app;
        internal CommandBars(Application app) { _app = app; }
        /// <summary>Every idMso executed, in order.</summary>
        public List<string> Executed { get; } = new List<string>();

        public void ExecuteMso(string idMso)
        {
            Executed.Add(idMso);
            // Only the two decimal-place commands change any cell here, and only when the
            // selection is a Range, while Excel runs every built-in command it knows.
            if (!(_app.Selection is Range sel)) return;
            if (idMso == "NumberFormatDecimalMore" || idMso == "NumberFormatDecimalLess")
            {
                bool more = idMso.EndsWith("More");
                sel.ForEach(c => c.NumberFormat = Decimals(c.NumberFormat, c.Value, more));
            }
        }

        private static string Decimals(string fmt, object value, bool more)
        {
            if (string.IsNullOrEmpty(fmt) || fmt == "General")
            {
                int have = value is double d ? Math.Max(0, (d.ToString("R", System.Globalization.CultureInfo.InvariantCulture).Split('.').Skip(1).FirstOrDefault() ?? "").Length) : 0;
                int n = Math.Max(0, have + (more ? 1 : -1));
                return n == 0 ? "0" : "0." + new string('0', n);
            }
            return System.Text.RegularExpressions.Regex.Replace(fmt, @"0(\.0*)?(?![0.])", m =>
            {
                int n = m.Groups[1].Success ? m.Groups[1].Value.Length - 1 : 0;
                n = Math.Max(0, n + (more ? 1 : -1));
                return n == 0 ? "0" : "0." + new string('0', n);
            });
        }

        /// <summary>
        /// Always true in this stub, whatever idMso is given, while Excel reports whether that
        /// control is currently enabled.
        /// </summary>
        public bool GetEnabledMso(string idMso) => true;
        /// <summary>
        /// Always false in this stub, while Excel reports whether that toggle control is currently
        /// pressed.
        /// </summary>
        public bool GetPressedMso(string idMso) => false;
    }
}
