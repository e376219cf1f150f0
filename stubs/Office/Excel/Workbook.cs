// Stand-in for the Office object model (host code, not project code): Workbooks, Workbook, Sheets, Names, Styles, Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The open workbooks of the application.</summary>
    public class Workbooks : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Workbook> List = new List<Workbook>();
        internal Workbooks(Application app) { _app = app; }

        public Application Application => _app;
        public int Count => List.Count;
        /// <summary>By position (from 1) or by name.</summary>
        public Workbook this[object Index]
        {
            get
            {
                if (Index is string s)
                    return List.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > List.Count) throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                return List[i - 1];
            }
        }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        /// <summary>A new workbook with one sheet; it becomes active.</summary>
        public Workbook Add(object Template = null)
        {
            int n = 1;
            while (List.Any(w => w.Name == "Book" + n)) n++;
            var wb = new Workbook(_app, "Book" + n, null);
            wb.AddSheet("Sheet1", null, null);
            List.Add(wb);
            wb.Activate();
            _app.OnNewWorkbook(wb);
            return wb;
        }

        /// <summary>Opens a document in the stand-in's JSON form (whatever the extension); raises WorkbookOpen.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null,
            object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string full = Path.GetFullPath(Filename);
            var open = List.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }
            if (!File.Exists(full)) throw new COMException("Sorry, we couldn't find " + Filename + ".", unchecked((int)0x800A03EC));
            var wb = new Workbook(_app, Path.GetFileName(full), full);
            WorkbookDocument.Load(wb, File.ReadAllText(full));
            wb.ReadOnly = A1.Flag(ReadOnly, false);
            wb.Saved = true;
            List.Add(wb);
            wb.Activate();
            _app.OnWorkbookOpen(wb);
            return wb;
        }

        /// <summary>Closes all workbooks.</summary>
        public void Close()
        {
            foreach (var wb in List.ToList()) wb.Close(false);
        }
    }

    /// <summary>A workbook.</summary>
    public partial class Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal readonly List<DefinedName> NameList = new List<DefinedName>();
        internal readonly List<Style> StyleList = new List<Style>();
        internal readonly List<string> Links = new List<string>();
        internal readonly DocumentProperties BuiltinProps = new DocumentProperties();
        internal readonly DocumentProperties CustomProps = new DocumentProperties();
        internal readonly CustomXMLParts XmlParts = new CustomXMLParts();
        private Worksheet _activeSheet;
        private string _name;
        private string _fullName;
        internal readonly Window Window;

        internal Workbook(Application app, string name, string fullName)
        {
            Application = app;
            _name = name;
            _fullName = fullName;
            Window = new Window(this);
            foreach (var s in new[] { "Normal", "Comma", "Comma [0]", "Currency", "Currency [0]", "Percent", "Title", "Heading 1", "Heading 2", "Heading 3", "Heading 4", "Total", "Input", "Output", "Calculation", "Note", "Good", "Bad", "Neutral" })
                StyleList.Add(new Style(this, s, true));
        }

        public Application Application { get; }
        public dynamic Parent => Application;
        public string Name => _name;
        /// <summary>Full path, or the bare name while unsaved (as Excel gives it).</summary>
        public string FullName => _fullName ?? _name;
        public string Path => _fullName == null ? "" : System.IO.Path.GetDirectoryName(_fullName);
        public bool Saved { get; set; } = true;
        public bool ReadOnly { get; internal set; }
        public Sheets Sheets => new Sheets(this);
        public Sheets Worksheets => new Sheets(this);
        public Names Names => new Names(this);
        public Styles Styles => new Styles(this);
        public Windows Windows => new Windows(this);
        public dynamic ActiveSheet => _activeSheet ?? SheetList.FirstOrDefault();
        public dynamic BuiltinDocumentProperties => BuiltinProps;
        public dynamic CustomDocumentProperties => CustomProps;
        public CustomXMLParts CustomXMLParts => XmlParts;

        internal Worksheet AddSheet(string name, Worksheet before, Worksheet after)
        {
            var ws = new Worksheet(this, name);
            if (before != null) SheetList.Insert(SheetList.IndexOf(before), ws);
            else if (after != null) SheetList.Insert(SheetList.IndexOf(after) + 1, ws);
            else SheetList.Add(ws);
            return ws;
        }

        internal string UniqueSheetName(string baseName)
        {
            string n = baseName; int i = 2;
            while (SheetList.Any(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase))) n = baseName + " (" + i++ + ")";
            return n;
        }

        internal void RemoveSheet(Worksheet ws)
        {
            int i = SheetList.IndexOf(ws);
            SheetList.Remove(ws);
            if (_activeSheet == ws)
            {
                _activeSheet = null;
                if (SheetList.Count > 0) SetActiveSheet(SheetList[Math.Max(0, Math.Min(i, SheetList.Count) - 1)]);
            }
        }

        internal void SetActiveSheet(Worksheet ws)
        {
            if (_activeSheet == ws) return;
            var old = _activeSheet;
            _activeSheet = ws;
            if (old != null) Application?.OnSheetDeactivate(old);
            Application?.OnSheetActivate(ws);
        }

        /// <summary>Makes this the active workbook (WindowDeactivate/WindowActivate are raised).</summary>
        public void Activate() => Application?.ActivateWorkbook(this);

        /// <summary>Saves to FullName in the JSON form (raises WorkbookBeforeSave).</summary>
        public void Save()
        {
            if (_fullName == null) { SaveAs(System.IO.Path.Combine(Environment.CurrentDirectory, _name + ".xlsx")); return; }
            if (Application != null && Application.OnWorkbookBeforeSave(this, false)) return;
            File.WriteAllText(_fullName, WorkbookDocument.Save(this));
            Saved = true;
        }

        /// <summary>Saves under a new name; the workbook now has that name.</summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (Application != null && Application.OnWorkbookBeforeSave(this, true)) return;
            string full = System.IO.Path.GetFullPath(A1.IsMissing(Filename) ? _name : Convert.ToString(Filename));
            File.WriteAllText(full, WorkbookDocument.Save(this));
            _fullName = full;
            _name = System.IO.Path.GetFileName(full);
            Saved = true;
        }

        /// <summary>Writes a copy; the workbook keeps its name.</summary>
        public void SaveCopyAs(object Filename)
        {
            File.WriteAllText(System.IO.Path.GetFullPath(Convert.ToString(Filename)), WorkbookDocument.Save(this));
        }

        /// <summary>Closes the workbook (raises WorkbookBeforeClose, which may cancel).</summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Application != null && Application.OnWorkbookBeforeClose(this)) return;
            if (A1.Flag(SaveChanges, false))
            {
                if (!A1.IsMissing(Filename)) SaveAs(Filename); else Save();
            }
            Application?.RemoveWorkbook(this);
        }

        /// <summary>The linked workbooks (object[] from 1), or null when none (as Excel gives it).</summary>
        public dynamic LinkSources(object Type = null)
        {
            if (Links.Count == 0) return null;
            var arr = Array.CreateInstance(typeof(object), new[] { Links.Count }, new[] { 1 });
            for (int i = 0; i < Links.Count; i++) arr.SetValue(Links[i], i + 1);
            return arr;
        }

        public void BreakLink(string Name, XlLinkType Type) => Links.RemoveAll(l => string.Equals(l, Name, StringComparison.OrdinalIgnoreCase));

        public override string ToString() => Name;
    }

    /// <summary>The sheets of a workbook (Sheets and Worksheets).</summary>
    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal Sheets(Workbook wb) { _wb = wb; }
        public int Count => _wb.SheetList.Count;
        public Application Application => _wb.Application;
        public dynamic Parent => _wb;
        /// <summary>By position (from 1) or by name.</summary>
        public dynamic this[object Index]
        {
            get
            {
                if (Index is string s)
                    return _wb.SheetList.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > _wb.SheetList.Count) throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                return _wb.SheetList[i - 1];
            }
        }
        public IEnumerator GetEnumerator() => _wb.SheetList.ToList().GetEnumerator();

        /// <summary>Adds worksheets (before the active sheet by default); the new sheet becomes active.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = A1.IsMissing(Count) ? 1 : Convert.ToInt32(Count);
            Worksheet before = Before as Worksheet, after = After as Worksheet;
            if (before == null && after == null) before = _wb.ActiveSheet as Worksheet;
            Worksheet last = null;
            for (int k = 0; k < n; k++)
            {
                int i = 1;
                while (_wb.SheetList.Any(s => string.Equals(s.Name, "Sheet" + i, StringComparison.OrdinalIgnoreCase))) i++;
                last = _wb.AddSheet("Sheet" + i, before, after);
                if (after != null) after = last;
            }
            last.Activate();
            return last;
        }

        public void Select(object Replace = null) { }
    }

    /// <summary>A defined name (an interface, as in Excel, because it has a member called Name).</summary>
    public interface Name
    {
        string Name { get; set; }
        string RefersTo { get; set; }
        bool Visible { get; set; }
        string Value { get; set; }
        dynamic Parent { get; }
        Range RefersToRange { get; }
        void Delete();
    }

    /// <summary>The stand-in's defined name.</summary>
    public sealed class DefinedName : Name
    {
        private readonly Workbook _wb;
        internal DefinedName(Workbook wb, string name, string refersTo, bool visible) { _wb = wb; Name = name; RefersTo = refersTo; Visible = visible; }
        public string Name { get; set; }
        public string RefersTo { get; set; }
        public bool Visible { get; set; }
        public string Value { get => RefersTo; set => RefersTo = value; }
        public dynamic Parent => _wb;

        /// <summary>The range the name refers to; COMException when it is not a range.</summary>
        public Range RefersToRange
        {
            get
            {
                string text = A1.SplitSheet(RefersTo ?? "", out string sheet);
                var ws = sheet == null ? _wb.ActiveSheet as Worksheet : _wb.SheetList.FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase));
                var rects = new List<Rect>();
                foreach (var part in text.Split(','))
                {
                    if (ws == null || !A1.TryParseArea(part, out var r))
                        throw new COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
                    rects.Add(r);
                }
                return new Range(ws, rects);
            }
        }

        public void Delete() => _wb.NameList.Remove(this);
    }

    /// <summary>The defined names of a workbook.</summary>
    public class Names : IEnumerable
    {
        private readonly Workbook _wb;
        internal Names(Workbook wb) { _wb = wb; }
        public int Count => _wb.NameList.Count;
        public IEnumerator GetEnumerator() => _wb.NameList.ToList().GetEnumerator();
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Name this[object Index] => Item(Index);

        /// <summary>By position (from 1) or by name.</summary>
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            if (!A1.IsMissing(Index) && !(Index is string))
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > _wb.NameList.Count) throw new COMException("Invalid index.", unchecked((int)0x8002000B));
                return _wb.NameList[i - 1];
            }
            string n = Convert.ToString(A1.IsMissing(Index) ? IndexLocal : Index);
            return _wb.NameList.FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase))
                ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B));
        }

        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
            object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            string n = Convert.ToString(A1.IsMissing(Name) ? NameLocal : Name);
            object target = A1.IsMissing(RefersTo) ? RefersToLocal : RefersTo;
            string refers = target is Range r ? "=" + A1.QuoteSheet(r.Sheet.Name) + "!" + r.MakeAddress(true, true, XlReferenceStyle.xlA1, false) : Convert.ToString(target);
            _wb.NameList.RemoveAll(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
            var added = new DefinedName(_wb, n, refers, A1.Flag(Visible, true));
            _wb.NameList.Add(added);
            return added;
        }
    }

    /// <summary>A cell style.</summary>
    public class Style
    {
        private readonly Workbook _wb;
        internal Style(Workbook wb, string name, bool builtIn) { _wb = wb; Name = name; BuiltIn = builtIn; }
        public string Name { get; }
        public string NameLocal => Name;
        public bool BuiltIn { get; }
        public void Delete()
        {
            if (Name == "Normal") throw new COMException("Delete method of Style class failed", unchecked((int)0x800A03EC));
            _wb?.StyleList.Remove(this);
            if (_wb != null)
                foreach (var ws in _wb.SheetList)
                    foreach (var p in ws.StoredPositions())
                    {
                        var c = ws.GetCell(p.r, p.c, false);
                        if (c.Style == Name) c.Style = "Normal";
                    }
        }
        public override string ToString() => Name;
    }

    /// <summary>The styles of a workbook.</summary>
    public class Styles : IEnumerable
    {
        private readonly Workbook _wb;
        internal Styles(Workbook wb) { _wb = wb; }
        public int Count => _wb.StyleList.Count;
        public IEnumerator GetEnumerator() => _wb.StyleList.ToList().GetEnumerator();
        internal Style Find(string name) => _wb.StyleList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public Style this[object Index]
        {
            get
            {
                if (Index is string s) return Find(s) ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                return _wb.StyleList[Convert.ToInt32(Index) - 1];
            }
        }
        public Style Add(string Name, object BasedOn = null)
        {
            if (Find(Name) != null) throw new COMException("Add method of Styles class failed", unchecked((int)0x800A03EC));
            var s = new Style(_wb, Name, false);
            _wb.StyleList.Add(s);
            return s;
        }
    }

    /// <summary>The window of a workbook.</summary>
    public class Window
    {
        private readonly Workbook _wb;
        internal Window(Workbook wb) { _wb = wb; }
        public Application Application => _wb.Application;
        public dynamic Parent => _wb;
        public bool DisplayGridlines { get; set; } = true;
        public bool DisplayHeadings { get; set; } = true;
        public bool DisplayWorkbookTabs { get; set; } = true;
        public bool FreezePanes { get; set; }
        public dynamic Zoom { get; set; } = 100.0;
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
        /// <summary>No native window here.</summary>
        public int Hwnd => 0;
        public string Caption => _wb.Name;
        public dynamic ActiveSheet => _wb.ActiveSheet;
        public dynamic ActiveCell => _wb.Application?.ActiveCell;
        /// <summary>The selected sheets: the active sheet.</summary>
        public dynamic SelectedSheets => new SelectedSheetList(_wb);
        public void Activate() => _wb.Activate();
    }

    /// <summary>SelectedSheets: the active sheet of the window.</summary>
    public class SelectedSheetList : IEnumerable
    {
        private readonly Workbook _wb;
        internal SelectedSheetList(Workbook wb) { _wb = wb; }
        private List<Worksheet> List() => _wb.ActiveSheet is Worksheet ws ? new List<Worksheet> { ws } : new List<Worksheet>();
        public int Count => List().Count;
        public dynamic this[object Index] => List()[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => List().GetEnumerator();
    }

    public class Windows : IEnumerable
    {
        private readonly Workbook _wb;
        internal Windows(Workbook wb) { _wb = wb; }
        public int Count => 1;
        public Window this[object Index] => _wb.Window;
        public IEnumerator GetEnumerator() => new[] { _wb.Window }.GetEnumerator();
    }

    /// <summary>A document property (built-in or custom).</summary>
    public class DocumentProperty
    {
        private readonly DocumentProperties _owner;
        internal DocumentProperty(DocumentProperties owner, string name, object value) { _owner = owner; Name = name; Value = value; }
        public string Name { get; }
        public dynamic Value { get; set; }
        public void Delete() => _owner.List.Remove(this);
    }

    public class DocumentProperties : IEnumerable
    {
        internal readonly List<DocumentProperty> List = new List<DocumentProperty>();
        public int Count => List.Count;
        /// <summary>By name (created on first use for built-ins) or by position from 1.</summary>
        public DocumentProperty this[object Index]
        {
            get
            {
                if (Index is string s)
                {
                    var p = List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
                    if (p == null) { p = new DocumentProperty(this, s, null); List.Add(p); }
                    return p;
                }
                return List[Convert.ToInt32(Index) - 1];
            }
        }
        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            var p = new DocumentProperty(this, Name, Value);
            List.Add(p);
            return p;
        }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts _owner;
        internal CustomXMLPart(CustomXMLParts owner, string xml) { _owner = owner; XML = xml; }
        public string XML { get; }
        public void Delete() => _owner.List.Remove(this);
    }

    /// <summary>Custom XML parts: Excel always has three built-in parts first.</summary>
    public class CustomXMLParts : IEnumerable
    {
        internal readonly List<CustomXMLPart> List = new List<CustomXMLPart>();
        internal CustomXMLParts()
        {
            for (int i = 0; i < 3; i++) List.Add(new CustomXMLPart(this, "<builtin/>"));
        }
        public int Count => List.Count;
        public CustomXMLPart this[object Index] => List[Convert.ToInt32(Index) - 1];
        public CustomXMLPart Add(string XML = "", object SchemaCollection = null) { var p = new CustomXMLPart(this, XML); List.Add(p); return p; }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }
}
