/*
 * Keeps a table of commands, each with a key string, a category, a description and an enabled
 * flag, and connects the enabled entries to a keyboard hook that passes the command name to a
 * dispatcher delegate. The constructor builds the default table, keeps a separate deep copy of it,
 * and then applies saved changes from settings. No key works until RegisterAll creates the hook,
 * binds each enabled entry that is not in the standard-key set, and installs the hook.
 * UpdateShortcut and ResetAll change bindings while the hook is running. SaveCustomizations stores
 * only the entries that differ from the default copy, and two formatters turn key strings into
 * readable text for menus and for a generated worksheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Core.Settings;
using Newtonsoft.Json.Linq;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Service for managing keyboard shortcuts with application-level interception
    /// </summary>
    public class ShortcutManager
    {
        #region Fields

        /// <summary>
        /// Excel application used by PrintShortcuts to add the workbook that lists the shortcuts;
        /// the constructor rejects null.
        /// </summary>
        private readonly Excel.Application _excelApp;
        /// <summary>
        /// Receives the command name each time a bound key fires; every binding's callback calls
        /// it, so it has to handle any command name in the table.
        /// </summary>
        private readonly Action<string> _dispatcher;
        /// <summary>
        /// Current shortcuts keyed by command name; InitializeDefaultShortcuts replaces the whole
        /// dictionary, while LoadCustomizations and UpdateShortcut change Keys and Enabled on the
        /// stored objects in place.
        /// </summary>
        private Dictionary<string, ShortcutDefinition> _shortcuts;
        /// <summary>
        /// Separate copy of the defaults, so in-place edits to _shortcuts never reach it;
        /// SaveCustomizations compares against it and GetDefaults copies from it.
        /// </summary>
        private Dictionary<string, ShortcutDefinition> _defaultShortcuts;
        /// <summary>
        /// Key strings that RegisterShortcut passed to the hook without error; UpdateShortcut
        /// checks it to decide whether an old binding has to be removed first.
        /// </summary>
        private HashSet<string> _registeredShortcuts;
        /// <summary>
        /// Hook for the current registration; it is null before RegisterAll and after
        /// UnregisterAll, and RegisterShortcut binds nothing while it is null.
        /// </summary>
        private KeyboardHookManager _hookManager;

        #endregion

        #region Shortcut Definition Class

        /// <summary>
        /// Represents a keyboard shortcut definition
        /// </summary>
        public class ShortcutDefinition
        {
            /// <summary>
            /// Command name sent to the dispatcher; in the default table it equals the dictionary
            /// key.
            /// </summary>
            public string Command { get; set; }
            /// <summary>
            /// Key string where '^' is Ctrl, '%' is Alt, '+' is Shift and braces enclose a named
            /// key, for example "^%{HOME}"; the formatters and the standard-key check all read this
            /// notation.
            /// </summary>
            public string Keys { get; set; }
            /// <summary>
            /// Grouping key used by GetAll and written to column A by PrintShortcuts.
            /// </summary>
            public string Category { get; set; }
            /// <summary>
            /// Free text shown only in the printed listing.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// RegisterShortcut skips disabled entries and GetShortcutDisplayString returns null
            /// for them; SaveCustomizations stores the flag when it differs from the default.
            /// </summary>
            public bool Enabled { get; set; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the table and applies saved changes but installs no hook; the caller must call
        /// RegisterAll before any key is intercepted.
        /// </summary>
        public ShortcutManager(Excel.Application excelApp, Action<string> commandDispatcher)
        {
            // Null checks come first so that no later step runs with a missing application or
            // dispatcher.
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
            _dispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            // This dictionary is replaced by the one that InitializeDefaultShortcuts builds on the
            // next step.
            _shortcuts = new Dictionary<string, ShortcutDefinition>();
            _registeredShortcuts = new HashSet<string>();

            // Must run before LoadCustomizations, because that method only updates commands that
            // already exist in _shortcuts and ignores every other saved entry.
            InitializeDefaultShortcuts();
            // Saved changes are applied to the in-memory table only; keys take effect when
            // RegisterAll runs later.
            LoadCustomizations();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Installs the keyboard hook and registers all enabled shortcuts
        /// </summary>
        public void RegisterAll()
        {
            // Every failure is swallowed, so a call that fails partway can leave a new hook with
            // some bindings registered and not installed.
            try
            {
                // Disposes the previous hook so that calling RegisterAll again, as ResetAll does,
                // keeps at most one hook alive in this object.
                if (_hookManager != null)
                    _hookManager.Dispose();

                // A fresh hook has to exist before the loop, because RegisterShortcut returns
                // without binding anything while _hookManager is null.
                _hookManager = new KeyboardHookManager();

                // Only enabled entries are passed on, and RegisterShortcut also drops standard-key
                // bindings, so the hook may get fewer bindings than the table holds;
                // _registeredShortcuts is not cleared here, but adding an existing key to the
                // HashSet has no effect.
                foreach (var shortcut in _shortcuts.Values.Where(s => s.Enabled))
                {
                    RegisterShortcut(shortcut);
                }

                // The hook is installed after all bindings are in place, so it starts with the
                // complete set.
                _hookManager.Install();
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Unregisters all shortcuts and uninstalls the keyboard hook
        /// </summary>
        public void UnregisterAll()
        {
            // Afterwards _hookManager is null, so UpdateShortcut binds nothing until RegisterAll
            // runs again.
            try
            {
                // The set is cleared before the hook is disposed, so even if disposal throws,
                // UpdateShortcut no longer finds old keys here.
                _registeredShortcuts.Clear();

                if (_hookManager != null)
                {
                    _hookManager.Dispose();
                    // Setting the field to null also stops RegisterAll from disposing this hook a
                    // second time.
                    _hookManager = null;
                }
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Unregisters a specific shortcut by its key combination
        /// </summary>
        public void Unregister(string shortcutKey)
        {
            // Works on the key string rather than the command, so every binding registered under
            // that exact string is affected.
            try
            {
                // Null or empty keys return at once, so neither the hook nor the set is called
                // with them.
                if (string.IsNullOrEmpty(shortcutKey))
                    return;

                // With no hook, only the tracking set is updated.
                if (_hookManager != null)
                    _hookManager.UnregisterBinding(shortcutKey);

                // Removing a key that is not in the set does nothing, so calling this twice with
                // the same key does no harm.
                _registeredShortcuts.Remove(shortcutKey);
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Gets all shortcuts organized by category
        /// </summary>
        public Dictionary<string, List<ShortcutDefinition>> GetAll()
        {
            // Sorting by category and then by command before grouping means each category's list
            // is in command order, and the groups are created in category order; a null Category
            // would make ToDictionary throw, and that exception is not caught here.
            return _shortcuts.Values
                .OrderBy(s => s.Category)
                .ThenBy(s => s.Command)
                .GroupBy(s => s.Category)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Updates the key combination for a shortcut
        /// </summary>
        public void UpdateShortcut(string commandName, string newKeys)
        {
            // Only the Keys value changes; the Enabled flag and the settings store are left as
            // they are until SaveCustomizations runs.
            try
            {
                // An unknown command name changes nothing; a null name makes ContainsKey throw,
                // and the catch block below swallows that exception.
                if (!_shortcuts.ContainsKey(commandName))
                    return;

                var shortcut = _shortcuts[commandName];
                // The old keys are read before the overwrite, because they are the only way to
                // find the existing hook binding.
                string oldKeys = shortcut.Keys;

                // Keys that were never registered, because the entry was disabled, there was no
                // hook, or the keys were in the standard set, are skipped. For example,
                // BlueBlackToggle's default "^;" is in the standard set, so changing it to "^+b"
                // unbinds nothing and then binds "^+b".
                if (_registeredShortcuts.Contains(oldKeys))
                {
                    Unregister(oldKeys);
                }

                // The new keys are stored even if the next step binds nothing, so the table and
                // saved settings show the change before it takes effect.
                shortcut.Keys = newKeys;

                // The same checks as RegisterAll apply, so new keys that are disabled or in the
                // standard set are stored but not bound.
                RegisterShortcut(shortcut);
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Resets all shortcuts to their default values
        /// </summary>
        public void ResetAll()
        {
            // Saved settings are not touched here, so a later load reapplies them unless
            // SaveCustomizations runs first; after a reset it writes an empty list, because every
            // entry matches the defaults.
            try
            {
                // Unregistering comes first, so bindings for the old keys do not remain in the
                // hook that is about to be replaced.
                UnregisterAll();
                _shortcuts.Clear();
                // Rebuilds both _shortcuts and _defaultShortcuts with new objects, so references
                // that callers got earlier from GetAll no longer match the live table.
                InitializeDefaultShortcuts();
                // Creates a new hook and binds the enabled default entries.
                RegisterAll();
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Creates a new workbook listing all shortcuts
        /// </summary>
        public void PrintShortcuts()
        {
            try
            {
                // A new workbook is always added, so each call leaves one more open workbook and
                // never overwrites an earlier listing.
                var workbook = _excelApp.Workbooks.Add();
                // Excel collections start at 1, so index 1 is the workbook's first sheet.
                var worksheet = (Excel.Worksheet)workbook.Sheets[1];

                // Renaming the sheet can throw if the name is not allowed; the catch below
                // swallows that, and the workbook stays open with whatever was written so far.
                worksheet.Name = "Velrinex Shortcuts";

                worksheet.Range["A1"].Value = "Category";
                worksheet.Range["B1"].Value = "Command";
                worksheet.Range["C1"].Value = "Shortcut";
                worksheet.Range["D1"].Value = "Description";

                // Header styling is applied to the whole A1:D1 range in one step instead of cell
                // by cell.
                var headerRange = worksheet.Range["A1:D1"];
                headerRange.Font.Bold = true;
                // ColorTranslator.ToOle turns the .NET color into the OLE color integer that
                // Excel's Color properties expect.
                headerRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkBlue);
                headerRange.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                // Data starts on row 2, directly below the header row.
                int row = 2;
                // Flattens the grouped lists, so rows come out category by category, sorted by
                // command within each category.
                foreach (var shortcut in GetAll().Values.SelectMany(s => s))
                {
                    worksheet.Range[$"A{row}"].Value = shortcut.Category;
                    worksheet.Range[$"B{row}"].Value = shortcut.Command;
                    // Uses ConvertKeyBindingForDisplay, not FormatKeysForDisplay, so modifier
                    // order can differ from menu text. For example, "^%+{UP}" prints here as
                    // "Ctrl+Shift+Alt+Up", while FormatKeysForDisplay gives "Ctrl+Alt+Shift+Up".
                    worksheet.Range[$"C{row}"].Value = ConvertKeyBindingForDisplay(shortcut.Keys);
                    worksheet.Range[$"D{row}"].Value = shortcut.Description;
                    row++;
                }

                // Column widths are fitted after all rows are written, so the widest value in each
                // column sets the width.
                worksheet.Columns.AutoFit();
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Gets default shortcuts dictionary
        /// </summary>
        public Dictionary<string, ShortcutDefinition> GetDefaults()
        {
            // Returns new objects copied from _defaultShortcuts, so callers can change them
            // without affecting the stored defaults or the live table.
            var defaults = new Dictionary<string, ShortcutDefinition>();
            // Reads _defaultShortcuts, which InitializeDefaultShortcuts sets, so this depends on
            // the constructor having finished.
            foreach (var kvp in _defaultShortcuts)
            {
                defaults[kvp.Key] = new ShortcutDefinition
                {
                    Command = kvp.Value.Command,
                    Keys = kvp.Value.Keys,
                    Category = kvp.Value.Category,
                    Description = kvp.Value.Description,
                    Enabled = kvp.Value.Enabled
                };
            }
            return defaults;
        }

        /// <summary>
        /// Loads custom shortcut settings from settings
        /// </summary>
        public void LoadCustomizations()
        {
            try
            {
                // Each item is indexed by property name, so every saved entry is a JSON object
                // holding Command, Keys and Enabled as SaveCustomizations writes them.
                var shortcutsList = SettingsManager.Instance.GetList("Excel.Shortcuts");
                // With no saved list, or an empty one, the defaults stay unchanged.
                if (shortcutsList == null || shortcutsList.Count == 0)
                    return;

                foreach (var shortcutObj in shortcutsList)
                {
                    // The null-conditional reads yield null for missing properties, so a partial
                    // entry is still usable.
                    string commandName = shortcutObj["Command"]?.Value<string>();
                    string keys = shortcutObj["Keys"]?.Value<string>();
                    // A missing Enabled property counts as enabled. For example,
                    // {"Command":"ZoomIn","Keys":"^%+="} sets new keys and leaves ZoomIn enabled.
                    bool enabled = shortcutObj["Enabled"]?.Value<bool>() ?? true;

                    // Entries with no name, or with a command that is not in the table, are
                    // ignored, so saved settings cannot add new commands.
                    if (!string.IsNullOrEmpty(commandName) && _shortcuts.ContainsKey(commandName))
                    {
                        // Empty or missing keys keep the current binding, so an entry can change
                        // only the enabled state. For example,
                        // {"Command":"ZoomIn","Enabled":false} keeps "^%=" and turns ZoomIn off.
                        if (!string.IsNullOrEmpty(keys))
                        {
                            // Only the in-memory table changes; if this runs after RegisterAll,
                            // the hook keeps its old bindings until RegisterAll runs again.
                            _shortcuts[commandName].Keys = keys;
                        }
                        _shortcuts[commandName].Enabled = enabled;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Saves only modified shortcuts (delta) to settings
        /// </summary>
        public void SaveCustomizations()
        {
            try
            {
                // Starts empty, so if nothing differs from the defaults an empty list is written.
                var shortcutsList = new List<JObject>();

                // Walks the live table and compares each entry with the default that has the same
                // command name.
                foreach (var kvp in _shortcuts)
                {
                    string commandName = kvp.Key;
                    var currentShortcut = kvp.Value;

                    // Commands that have no default are never written.
                    if (_defaultShortcuts.ContainsKey(commandName))
                    {
                        var defaultShortcut = _defaultShortcuts[commandName];

                        // The comparison is ordinal and case-sensitive, so "^+Y" against the
                        // default "^+y" counts as a change and is saved.
                        bool keysChanged = currentShortcut.Keys != defaultShortcut.Keys;
                        bool enabledChanged = currentShortcut.Enabled != defaultShortcut.Enabled;

                        // Entries equal to their default are left out, which keeps the stored list
                        // limited to user changes. For example, changing only ZoomIn's keys gives
                        // one entry with Command "ZoomIn", the new Keys, and Enabled true.
                        if (keysChanged || enabledChanged)
                        {
                            // Both Keys and Enabled are written even when only one changed, and
                            // LoadCustomizations reads both back.
                            var shortcutObj = new JObject
                            {
                                { "Command", commandName },
                                { "Keys", currentShortcut.Keys },
                                { "Enabled", currentShortcut.Enabled }
                            };
                            shortcutsList.Add(shortcutObj);
                        }
                    }
                }

                // Save list using SettingsManager
                var settingsManager = SettingsManager.Instance;
                // The list is handed over whole under the same name that LoadCustomizations reads,
                // so the two methods have to keep using the same name.
                settingsManager.SetList("Excel.Shortcuts", shortcutsList);
                // Save is called straight after SetList so the change is stored right away.
                settingsManager.Save();
            }
            catch (Exception ex)
            {
                // Unlike the other public methods, this one passes errors on, so the caller learns
                // that the settings were not written.
                throw;
            }
        }

        /// <summary>
        /// Gets the display string for a command's shortcut (e.g., "Ctrl+B")
        /// </summary>
        public string GetShortcutDisplayString(string commandName)
        {
            // Unknown commands give null; a null command name makes ContainsKey throw
            // ArgumentNullException, which is not caught here.
            if (_shortcuts == null || !_shortcuts.ContainsKey(commandName))
                return null;

            var shortcut = _shortcuts[commandName];
            // Disabled entries and entries without keys give null, so callers can show no shortcut
            // text. An enabled entry in the standard set still gets a string even though it was
            // never bound.
            if (!shortcut.Enabled || string.IsNullOrEmpty(shortcut.Keys))
                return null;

            // Uses the order-preserving formatter, so menu text lists modifiers in the order they
            // appear in the key string.
            return FormatKeysForDisplay(shortcut.Keys);
        }

        /// <summary>
        /// Formats key string for readable display (e.g., "^b" -> "Ctrl+B", "%b" -> "Alt+B")
        /// </summary>
        public static string FormatKeysForDisplay(string keys)
        {
            // An empty string, not null, comes back for missing keys, so the result can be joined
            // or shown directly.
            if (string.IsNullOrEmpty(keys))
                return "";

            // Collects one display token per modifier or key; the tokens are joined with '+' at
            // the end.
            var parts = new List<string>();
            int i = 0;

            // A single left-to-right scan in which each step uses up one character or one whole
            // braced group, so a modifier anywhere in the string becomes a token where it appears.
            while (i < keys.Length)
            {
                char c = keys[i];

                // Because '+' always means Shift here, a literal plus key can only be shown if it
                // is written inside braces.
                if (c == '^')
                {
                    parts.Add("Ctrl");
                    i++;
                }
                else if (c == '%')
                {
                    parts.Add("Alt");
                    i++;
                }
                else if (c == '+')
                {
                    parts.Add("Shift");
                    i++;
                }
                else if (c == '{')
                {
                    // Looks for the matching close brace from the current position. For example,
                    // in "^%+{PGDN}" the brace at index 3 pairs with index 8, giving the name
                    // "PGDN".
                    int closeBrace = keys.IndexOf('}', i);
                    // If there is no close brace, IndexOf returns -1, so this check fails and the
                    // lone '{' is skipped without adding a token.
                    if (closeBrace > i)
                    {
                        // Takes the text between the braces; "{}" gives an empty name, which the
                        // default case adds as an empty token.
                        string special = keys.Substring(i + 1, closeBrace - i - 1);

                        // Names are matched in upper case, so "{pgdn}" and "{PGDN}" both become
                        // "Page Down".
                        switch (special.ToUpper())
                        {
                            case "RIGHT": parts.Add("Right"); break;
                            case "LEFT": parts.Add("Left"); break;
                            case "UP": parts.Add("Up"); break;
                            case "DOWN": parts.Add("Down"); break;
                            case "HOME": parts.Add("Home"); break;
                            case "END": parts.Add("End"); break;
                            case "PGUP": parts.Add("Page Up"); break;
                            case "PGDN": parts.Add("Page Down"); break;
                            case "DELETE": parts.Add("Delete"); break;
                            case "ENTER":
                            // "{~}" is shown as Enter, the same as "{ENTER}".
                            case "~": parts.Add("Enter"); break;
                            case "TAB": parts.Add("Tab"); break;
                            case "ESC":
                            case "ESCAPE": parts.Add("Esc"); break;
                            case "BS":
                            case "BACKSPACE": parts.Add("Backspace"); break;
                            // The C# literal "\\" is a single backslash, so "^+{\}" from the
                            // defaults becomes "Ctrl+Shift+\".
                            case "\\": parts.Add("\\"); break;
                            // Names that are not listed pass through unchanged. For example,
                            // "{F12}" gives "F12" and "{[}" gives "[", so "^%+{[}" becomes
                            // "Ctrl+Alt+Shift+[".
                            default: parts.Add(special); break;
                        }
                        // Moves past the close brace so the braced name is not scanned again
                        // character by character.
                        i = closeBrace + 1;
                    }
                    else
                    {
                        // Skips only the unmatched '{'; the characters after it are still read as
                        // keys.
                        i++;
                    }
                }
                else
                {
                    // Any other character is a plain key shown in upper case, so "^b" becomes
                    // "Ctrl+B" and "%+," becomes "Alt+Shift+,".
                    parts.Add(char.ToUpper(c).ToString());
                    i++;
                }
            }

            return string.Join("+", parts);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Standard copy/paste shortcuts that should NOT be intercepted.
        /// These should use Excel's native behavior.
        /// </summary>
        private static readonly HashSet<string> StandardKeybindBlacklist = new HashSet<string>
        {
            // Copy/Cut/Paste
            "^c", "^v", "^x",

            // Undo/Redo
            "^z", "^y",

            // Other common shortcuts
            "^a",  // Select all
            "^s",  // Save
            "^p",  // Print
            "^f",  // Find
            "^h",  // Replace
            "^n",  // New
            "^o",  // Open
            "^w",  // Close
            "^b",  // Bold
            "^i",  // Italic
            "^u",  // Underline
            "^1",  // Format cells dialog
            "^d",  // Fill down (use Ctrl+D when no other option)
            "^r",  // Fill right (use Ctrl+R when no other option)
            
            // Essential navigation - don't intercept
            "{LEFT}",
            "{RIGHT}",
            "{UP}",
            "{DOWN}",
            "^{LEFT}",
            "^{RIGHT}",
            "^{UP}",
            "^{DOWN}",
            "+{LEFT}",
            "+{RIGHT}",
            "+{UP}",
            "+{DOWN}",
            "^+{LEFT}",
            "^+{RIGHT}",
            "^+{UP}",
            "^+{DOWN}",
            
            // Essential Excel operations - don't intercept
            "^{HOME}",
            "^{END}",
            "{HOME}",
            "{END}",
            "{PGUP}",
            "{PGDN}",
            "{DELETE}",
            "{F1}",
            "{ENTER}",
            "{TAB}",
            "{ESCAPE}",
            
            // Sheet activation - don't intercept (user requested)
            "^+l",  // MS Excel sheet activation

            "^{F2}",
            "{F2}",
            "{F4}",
            "{F5}",
            "{F7}",
            "{F9}",
            "{F11}",
            "{F12}",
            
            // Common shortcuts - don't intercept
            "^`",
            "^;",
            "^+;"
        };

        /// <summary>
        /// Registers a single shortcut with the keyboard hook manager
        /// </summary>
        private void RegisterShortcut(ShortcutDefinition shortcut)
        {
            try
            {
                // Returns without binding anything while the entry is disabled or no hook exists,
                // which happens before RegisterAll and after UnregisterAll.
                if (!shortcut.Enabled || _hookManager == null)
                    return;

                // Keys in the standard set are never handed to the hook. For example, CleanCells'
                // default "^+l" lowercases to "^+l", which is in the set, so that command is not
                // bound.
                if (IsStandardKeybind(shortcut.Keys))
                    return;

                // Copies the command name into a local variable that the callback captures, so the
                // callback sends that name to the dispatcher when the key fires.
                string command = shortcut.Command;

                // The callback runs only when the hook reports this key string; what the hook does
                // with the string is up to KeyboardHookManager.
                _hookManager.RegisterBinding(shortcut.Keys, () =>
                {
                    _dispatcher(command);
                });

                // The key is recorded only after RegisterBinding returns without throwing, so the
                // set lists only bindings the hook accepted.
                _registeredShortcuts.Add(shortcut.Keys);
            }
            catch (Exception ex)
            {
                // Silently fail - don't disrupt Excel
            }
        }

        /// <summary>
        /// Checks if a key binding is a standard Excel keybind that should not be intercepted
        /// </summary>
        private static bool IsStandardKeybind(string onKeyBinding)
        {
            // Null or empty bindings are never counted as standard keys.
            if (string.IsNullOrEmpty(onKeyBinding))
                return false;

            // The binding is lowercased first, so "^C" and "^c" both match the entry "^c"; the set
            // lookup itself uses the default case-sensitive comparison.
            string normalized = onKeyBinding.ToLower();
            return StandardKeybindBlacklist.Contains(normalized);
        }

        /// <summary>
        /// Converts key combination to readable display format
        /// </summary>
        private string ConvertKeyBindingForDisplay(string keys)
        {
            // Returns an empty string for missing keys so each printed row still gets a value.
            if (string.IsNullOrEmpty(keys))
                return "";

            string result = "";

            // Each modifier is only recorded as present here, which is why the output always lists
            // Ctrl, then Shift, then Alt, whatever order the input uses.
            bool ctrl = false;
            bool shift = false;
            bool alt = false;

            int i = 0;
            // Reads modifier characters only at the start of the string and stops at the first
            // other character; everything after that is treated as one key.
            while (i < keys.Length)
            {
                char c = keys[i];

                if (c == '^')
                {
                    ctrl = true;
                    i++;
                    continue;
                }
                if (c == '+')
                {
                    shift = true;
                    i++;
                    continue;
                }
                if (c == '%')
                {
                    alt = true;
                    i++;
                    continue;
                }

                // The first character that is not a modifier ends the prefix. For example, in
                // "%+{PGDN}" the scan stops at index 2, with alt and shift set.
                break;
            }

            // The rest of the string is the key; for "^" alone it is empty and the result is just
            // "Ctrl".
            string key = keys.Substring(i);

            // Braces are removed only when they wrap the whole remainder, so "{PGDN}" becomes
            // "PGDN" and "{F12}" becomes "F12".
            if (key.StartsWith("{") && key.EndsWith("}"))
            {
                key = key.Substring(1, key.Length - 2);
            }

            // Invariant upper case makes the match independent of the current culture and of how
            // the name was typed.
            switch (key.ToUpperInvariant())
            {
                case "LEFT": key = "Left"; break;
                case "RIGHT": key = "Right"; break;
                case "DOWN": key = "Down"; break;
                case "UP": key = "Up"; break;
                case "HOME": key = "Home"; break;
                case "END": key = "End"; break;
                // Gives "PageUp" with no space, whereas FormatKeysForDisplay gives "Page Up";
                // continuing the trace, "%+{PGDN}" prints as "Shift+Alt+PageDown".
                case "PGUP": key = "PageUp"; break;
                case "PGDN": key = "PageDown"; break;
                // "INSERT" is recognised here, but FormatKeysForDisplay passes it through as
                // "INSERT".
                case "INSERT": key = "Insert"; break;
                case "DELETE": key = "Delete"; break;
                default:
                    // Single characters are upper-cased, so "^+y" becomes "Ctrl+Shift+Y"; longer
                    // names that are not listed, such as "F12", stay as written.
                    if (key.Length == 1)
                        key = key.ToUpperInvariant();
                    break;
            }

            // The modifiers come first in fixed order and the key last; an empty key adds no
            // trailing token.
            var parts = new List<string>();
            if (ctrl) parts.Add("Ctrl");
            if (shift) parts.Add("Shift");
            if (alt) parts.Add("Alt");
            if (!string.IsNullOrEmpty(key)) parts.Add(key);

            result = string.Join("+", parts);
            return result;
        }

        /// <summary>
        /// Initializes default shortcut bindings
        /// </summary>
        private void InitializeDefaultShortcuts()
        {
            // Builds the full default table and replaces _shortcuts. The constructor and ResetAll
            // call it. Adding the same command name twice would make the collection initializer
            // throw; from the constructor that error reaches the caller, and from ResetAll it is
            // swallowed.
            _shortcuts = new Dictionary<string, ShortcutDefinition>
            {
                // NUMBER FORMATTING CYCLES
                { "NumberFormatCycle", new ShortcutDefinition { Command = "NumberFormatCycle", Keys = "^+1", Category = "Numbers",
                    Description = "General number cycle (#,##0 → #,##0.0 → etc.)", Enabled = true } },
                { "CurrencyCycle", new ShortcutDefinition { Command = "CurrencyCycle", Keys = "^+4", Category = "Numbers",
                    Description = "Currency cycle ($#,##0 → $#,##0.0 → etc.)", Enabled = true } },
                { "PercentCycle", new ShortcutDefinition { Command = "PercentCycle", Keys = "^+5", Category = "Numbers",
                    Description = "Percent cycle (0% → 0.0% → 0.00% → bp)", Enabled = true } },
                { "MultipleCycle", new ShortcutDefinition { Command = "MultipleCycle", Keys = "^+8", Category = "Numbers",
                    Description = "Multiple cycle (0.0x → 0.00x → etc.)", Enabled = true } },
                { "DateCycle", new ShortcutDefinition { Command = "DateCycle", Keys = "^+2", Category = "Numbers",
                    Description = "Date cycle (m/d/yy → mmm-yy → etc.)", Enabled = true } },
                { "BinaryCycle", new ShortcutDefinition { Command = "BinaryCycle", Keys = "^+y", Category = "Numbers",
                    Description = "Binary cycle (Yes/No, Y/N, On/Off)", Enabled = true } },
                { "RatioCycle", new ShortcutDefinition { Command = "RatioCycle", Keys = "%+;", Category = "Numbers",
                    Description = "Ratio cycle (1.2345:1, 6/10)", Enabled = true } },
                { "IncreaseDecimals", new ShortcutDefinition { Command = "IncreaseDecimals", Keys = "^+.", Category = "Numbers",
                    Description = "Increase decimal places", Enabled = true } },
                { "DecreaseDecimals", new ShortcutDefinition { Command = "DecreaseDecimals", Keys = "^+,", Category = "Numbers",
                    Description = "Decrease decimal places", Enabled = true } },
                { "ShiftDecimalLeft", new ShortcutDefinition { Command = "ShiftDecimalLeft", Keys = "%+,", Category = "Numbers",
                    Description = "Shift decimal left (÷10)", Enabled = true } },
                { "ShiftDecimalRight", new ShortcutDefinition { Command = "ShiftDecimalRight", Keys = "%+.", Category = "Numbers",
                    Description = "Shift decimal right (×10)", Enabled = true } },

                // COLORS
                { "BlueBlackToggle", new ShortcutDefinition { Command = "BlueBlackToggle", Keys = "^;", Category = "Colors",
                    Description = "Toggle font between input color (blue) and default (black)", Enabled = true } },
                { "FontColorCycle", new ShortcutDefinition { Command = "FontColorCycle", Keys = "^'", Category = "Colors",
                    Description = "Cycle through font colors (Ctrl+')", Enabled = true } },
                { "FillColorCycle", new ShortcutDefinition { Command = "FillColorCycle", Keys = "^+k", Category = "Colors",
                    Description = "Cycle through fill colors (Ctrl+Shift+K)", Enabled = true } },
                { "BorderColorCycle", new ShortcutDefinition { Command = "BorderColorCycle", Keys = "^%+'", Category = "Colors",
                    Description = "Cycle through border colors", Enabled = true } },
                { "ChartColorCycle", new ShortcutDefinition { Command = "ChartColorCycle", Keys = "^%c", Category = "Colors",
                    Description = "Cycle through chart colors", Enabled = true } },
                { "PinstripesCycle", new ShortcutDefinition { Command = "PinstripesCycle", Keys = "^%r", Category = "Colors",
                    Description = "Cycle alternating row/column shading", Enabled = true } },
                { "AutoColorCycle", new ShortcutDefinition { Command = "AutoColorCycle", Keys = "^%.", Category = "Colors",
                    Description = "Cycle through AutoColor font colors", Enabled = true } },
                { "AutoColorSelection", new ShortcutDefinition { Command = "AutoColorSelection", Keys = "^%a", Category = "Colors",
                    Description = "AutoColor selected cells", Enabled = true } },
                { "AutoColorSheet", new ShortcutDefinition { Command = "AutoColorSheet", Keys = "^%s", Category = "Colors",
                    Description = "AutoColor entire sheet", Enabled = true } },
                { "AutoColorWorkbook", new ShortcutDefinition { Command = "AutoColorWorkbook", Keys = "^%q", Category = "Colors",
                    Description = "AutoColor entire workbook", Enabled = true } },

                // ALIGNMENT
                { "AlignmentCycle", new ShortcutDefinition { Command = "AlignmentCycle", Keys = "^+h", Category = "Alignment",
                    Description = "Cycle horizontal alignment", Enabled = true } },
                { "VerticalCycle", new ShortcutDefinition { Command = "VerticalCycle", Keys = "^+v", Category = "Alignment",
                    Description = "Cycle vertical alignment", Enabled = true } },
                { "IndentCycle", new ShortcutDefinition { Command = "IndentCycle", Keys = "^+i", Category = "Alignment",
                    Description = "Cycle left indent", Enabled = true } },
                { "RightIndentCycle", new ShortcutDefinition { Command = "RightIndentCycle", Keys = "^%+i", Category = "Alignment",
                    Description = "Cycle right indent", Enabled = true } },

                // BORDERS
                { "TopBorder", new ShortcutDefinition { Command = "TopBorder", Keys = "^%+{UP}", Category = "Borders",
                    Description = "Add/cycle top border", Enabled = true } },
                { "BottomBorder", new ShortcutDefinition { Command = "BottomBorder", Keys = "^%+{DOWN}", Category = "Borders",
                    Description = "Add/cycle bottom border", Enabled = true } },
                { "LeftBorder", new ShortcutDefinition { Command = "LeftBorder", Keys = "^%+{LEFT}", Category = "Borders",
                    Description = "Add/cycle left border", Enabled = true } },
                { "RightBorder", new ShortcutDefinition { Command = "RightBorder", Keys = "^%+{RIGHT}", Category = "Borders",
                    Description = "Add/cycle right border", Enabled = true } },
                { "BorderCycle", new ShortcutDefinition { Command = "BorderCycle", Keys = "^+7", Category = "Borders",
                    Description = "Add/cycle outside borders", Enabled = true } },
                { "InsideBorders", new ShortcutDefinition { Command = "InsideBorders", Keys = "^%+7", Category = "Borders",
                    Description = "Add/cycle inside borders", Enabled = true } },

                // FONTS
                { "FontStyleCycle", new ShortcutDefinition { Command = "FontStyleCycle", Keys = "^%o", Category = "Fonts",
                    Description = "Cycle font styles", Enabled = true } },
                { "FontSizeCycle", new ShortcutDefinition { Command = "FontSizeCycle", Keys = "%+g", Category = "Fonts",
                    Description = "Cycle font sizes", Enabled = true } },
                { "IncreaseFont", new ShortcutDefinition { Command = "IncreaseFont", Keys = "^+f", Category = "Fonts",
                    Description = "Increase font size", Enabled = true } },
                { "DecreaseFont", new ShortcutDefinition { Command = "DecreaseFont", Keys = "^+g", Category = "Fonts",
                    Description = "Decrease font size", Enabled = true } },
                { "IncreaseTableSize", new ShortcutDefinition { Command = "IncreaseTableSize", Keys = "^%+f", Category = "Fonts",
                    Description = "Increase font, row height, and column width proportionally", Enabled = true } },
                { "DecreaseTableSize", new ShortcutDefinition { Command = "DecreaseTableSize", Keys = "^%+g", Category = "Fonts",
                    Description = "Decrease font, row height, and column width proportionally", Enabled = true } },

                // PAINTBRUSH
                { "PaintbrushCapture", new ShortcutDefinition { Command = "PaintbrushCapture", Keys = "^%+c", Category = "Paintbrush",
                    Description = "Capture cell formatting for paintbrush", Enabled = true } },
                { "PaintbrushCycle", new ShortcutDefinition { Command = "PaintbrushCycle", Keys = "^%+p", Category = "Paintbrush",
                    Description = "Apply captured formatting (cycle styles)", Enabled = true } },

                // OTHER FORMATTING
                { "UnderlineCycle", new ShortcutDefinition { Command = "UnderlineCycle", Keys = "^+u", Category = "Other Formatting",
                    Description = "Cycle underline styles", Enabled = true } },
                { "CaseCycle", new ShortcutDefinition { Command = "CaseCycle", Keys = "%+c", Category = "Other Formatting",
                    Description = "Cycle case (sentence, title, upper, lower)", Enabled = true } },
                { "ListCycle", new ShortcutDefinition { Command = "ListCycle", Keys = "^%+l", Category = "Other Formatting",
                    Description = "Create/cycle bulleted or numbered lists", Enabled = true } },
                { "LeaderDots", new ShortcutDefinition { Command = "LeaderDots", Keys = "%+l", Category = "Other Formatting",
                    Description = "Add/remove leader dots", Enabled = true } },
                { "FootnoteCycle", new ShortcutDefinition { Command = "FootnoteCycle", Keys = "^%+6", Category = "Other Formatting",
                    Description = "Cycle superscripted footnote number format", Enabled = true } },
                { "FootnoteToggle", new ShortcutDefinition { Command = "FootnoteToggle", Keys = "^+6", Category = "Other Formatting",
                    Description = "Toggle superscript footnote", Enabled = true } },
                { "WrapText", new ShortcutDefinition { Command = "WrapText", Keys = "^+w", Category = "Other Formatting",
                    Description = "Toggle text wrap", Enabled = true } },
                { "SumBar", new ShortcutDefinition { Command = "SumBar", Keys = "^+m", Category = "Other Formatting",
                    Description = "Insert/remove sum bars", Enabled = true } },

                // MODELING
                { "FastFillRight", new ShortcutDefinition { Command = "FastFillRight", Keys = "^+r", Category = "Modeling",
                    Description = "Fast fill right (smart range detection)", Enabled = true } },
                { "FastFillDown", new ShortcutDefinition { Command = "FastFillDown", Keys = "^+d", Category = "Modeling",
                    Description = "Fast fill down (smart range detection)", Enabled = true } },
                { "ErrorWrap", new ShortcutDefinition { Command = "ErrorWrap", Keys = "^+e", Category = "Modeling",
                    Description = "Wrap formulas in IFERROR", Enabled = true } },
                { "SimplifyFormula", new ShortcutDefinition { Command = "SimplifyFormula", Keys = "^%+v", Category = "Modeling",
                    Description = "Simplify formula (replace functions with values)", Enabled = true } },
                { "CommentFormula", new ShortcutDefinition { Command = "CommentFormula", Keys = "^%'", Category = "Modeling",
                    Description = "Comment/uncomment formulas (prepend apostrophe)", Enabled = true } },
                { "CleanCells", new ShortcutDefinition { Command = "CleanCells", Keys = "^+l", Category = "Modeling",
                    Description = "Remove extra spaces and non-printable characters", Enabled = true } },
                { "AnchorFormulaCycle", new ShortcutDefinition { Command = "AnchorFormulaCycle", Keys = "^{F2}", Category = "Modeling",
                    Description = "Cycle formula references absolute/relative", Enabled = true } },
                { "Flatten", new ShortcutDefinition { Command = "Flatten", Keys = "^+3", Category = "Modeling",
                    Description = "Replace formulas with values and AutoColor", Enabled = true } },
                { "FlipSign", new ShortcutDefinition { Command = "FlipSign", Keys = "^+n", Category = "Modeling",
                    Description = "Flip sign (×-1)", Enabled = true } },
                { "Untranspose", new ShortcutDefinition { Command = "Untranspose", Keys = "^%+t", Category = "Modeling",
                    Description = "Replace TRANSPOSE array with direct links", Enabled = true } },
                { "WrapParentheses", new ShortcutDefinition { Command = "WrapParentheses", Keys = "^%0", Category = "Modeling",
                    Description = "Wrap formula in parentheses", Enabled = true } },

                // SPECIAL PASTE
                { "PasteInsert", new ShortcutDefinition { Command = "PasteInsert", Keys = "^%i", Category = "Copy & Paste",
                    Description = "Insert copied/cut cells at selection", Enabled = true } },
                { "PasteNumberFormats", new ShortcutDefinition { Command = "PasteNumberFormats", Keys = "^%m", Category = "Copy & Paste",
                    Description = "Paste number formats only", Enabled = true } },
                { "PasteLinks", new ShortcutDefinition { Command = "PasteLinks", Keys = "^%l", Category = "Copy & Paste",
                    Description = "Paste links to copied cells", Enabled = true } },
                { "PasteExact", new ShortcutDefinition { Command = "PasteExact", Keys = "^%e", Category = "Copy & Paste",
                    Description = "Paste preserving original references", Enabled = true } },
                { "PasteDuplicate", new ShortcutDefinition { Command = "PasteDuplicate", Keys = "^%d", Category = "Copy & Paste",
                    Description = "Paste preserving formulaic relativity", Enabled = true } },
                { "PasteTranspose", new ShortcutDefinition { Command = "PasteTranspose", Keys = "^%t", Category = "Copy & Paste",
                    Description = "Transpose paste as links/formats/exact", Enabled = true } },

                // AUDITING & TRACING
                { "TraceIn", new ShortcutDefinition { Command = "TraceIn", Keys = "^+{[}", Category = "Auditing",
                    Description = "Trace precedents (interactive dialog)", Enabled = true } },
                { "TraceOut", new ShortcutDefinition { Command = "TraceOut", Keys = "^+{]}", Category = "Auditing",
                    Description = "Trace dependents (interactive dialog)", Enabled = true } },
                { "LastAuditedCell", new ShortcutDefinition { Command = "LastAuditedCell", Keys = "^+{\\}", Category = "Auditing",
                    Description = "Return to last audited cell", Enabled = true } },
                { "AutoTracePrecedents", new ShortcutDefinition { Command = "AutoTracePrecedents", Keys = "^%+{[}", Category = "Auditing",
                    Description = "Toggle auto-trace precedents on navigation", Enabled = true } },
                { "AutoTraceDependents", new ShortcutDefinition { Command = "AutoTraceDependents", Keys = "^%+{]}", Category = "Auditing",
                    Description = "Toggle auto-trace dependents on navigation", Enabled = true } },
                { "ShowAllPrecedents", new ShortcutDefinition { Command = "ShowAllPrecedents", Keys = "^%{[}", Category = "Auditing",
                    Description = "Show precedent arrows for all selected cells", Enabled = true } },
                { "ShowAllDependents", new ShortcutDefinition { Command = "ShowAllDependents", Keys = "^%{]}", Category = "Auditing",
                    Description = "Show dependent arrows for all selected cells", Enabled = true } },
                { "ClearArrows", new ShortcutDefinition { Command = "ClearArrows", Keys = "^%{\\}", Category = "Auditing",
                    Description = "Clear all trace arrows", Enabled = true } },
                { "ModelCheck", new ShortcutDefinition { Command = "ModelCheck", Keys = "^q", Category = "Auditing",
                    Description = "Uniformulas / model check", Enabled = true } },

                // VIEW & ZOOM
                { "ZoomIn", new ShortcutDefinition { Command = "ZoomIn", Keys = "^%=", Category = "View",
                    Description = "Increase zoom", Enabled = true } },
                { "ZoomOut", new ShortcutDefinition { Command = "ZoomOut", Keys = "^%-", Category = "View",
                    Description = "Decrease zoom", Enabled = true } },
                { "ToggleGridlines", new ShortcutDefinition { Command = "ToggleGridlines", Keys = "^%g", Category = "View",
                    Description = "Toggle gridlines", Enabled = true } },
                { "HidePageBreaks", new ShortcutDefinition { Command = "HidePageBreaks", Keys = "^%b", Category = "View",
                    Description = "Hide page breaks in Normal View", Enabled = true } },
                { "SmartPrintArea", new ShortcutDefinition { Command = "SmartPrintArea", Keys = "^%+b", Category = "View",
                    Description = "Set/add print area from selection", Enabled = true } },
                { "MaximizeView", new ShortcutDefinition { Command = "MaximizeView", Keys = "^%+w", Category = "View",
                    Description = "Toggle maximized workspace view", Enabled = true } },

                // NAVIGATION
                { "AddWatch", new ShortcutDefinition { Command = "AddWatch", Keys = "^%w", Category = "Navigation",
                    Description = "Add watch to selected cells", Enabled = true } },
                { "NextWatch", new ShortcutDefinition { Command = "NextWatch", Keys = "^%n", Category = "Navigation",
                    Description = "Navigate to next watch", Enabled = true } },
                { "PreviousWatch", new ShortcutDefinition { Command = "PreviousWatch", Keys = "^%p", Category = "Navigation",
                    Description = "Navigate to previous watch", Enabled = true } },
                { "RemoveWatch", new ShortcutDefinition { Command = "RemoveWatch", Keys = "^%x", Category = "Navigation",
                    Description = "Remove watch from selected cells", Enabled = true } },
                { "FirstSheet", new ShortcutDefinition { Command = "FirstSheet", Keys = "^%{HOME}", Category = "Navigation",
                    Description = "Go to first sheet", Enabled = true } },
                { "LastSheet", new ShortcutDefinition { Command = "LastSheet", Keys = "^%{END}", Category = "Navigation",
                    Description = "Go to last sheet", Enabled = true } },
                { "NextSheetLoop", new ShortcutDefinition { Command = "NextSheetLoop", Keys = "^%{PGDN}", Category = "Navigation",
                    Description = "Loop forward through sheets", Enabled = true } },
                { "PreviousSheetLoop", new ShortcutDefinition { Command = "PreviousSheetLoop", Keys = "^%{PGUP}", Category = "Navigation",
                    Description = "Loop backward through sheets", Enabled = true } },
                { "ActivateSheet", new ShortcutDefinition { Command = "ActivateSheet", Keys = "^+t", Category = "Navigation",
                    Description = "Open sheet activation dialog", Enabled = true } },
                { "MoveSheetLeft", new ShortcutDefinition { Command = "MoveSheetLeft", Keys = "^%+n", Category = "Navigation",
                    Description = "Move selected sheet(s) left", Enabled = true } },
                { "MoveSheetRight", new ShortcutDefinition { Command = "MoveSheetRight", Keys = "^%+m", Category = "Navigation",
                    Description = "Move selected sheet(s) right", Enabled = true } },
                { "GoToMin", new ShortcutDefinition { Command = "GoToMin", Keys = "^%+,", Category = "Navigation",
                    Description = "Go to minimum value in selection", Enabled = true } },
                { "GoToMax", new ShortcutDefinition { Command = "GoToMax", Keys = "^%+.", Category = "Navigation",
                    Description = "Go to maximum value in selection", Enabled = true } },
                { "JumpRight", new ShortcutDefinition { Command = "JumpRight", Keys = "^%{RIGHT}", Category = "Navigation",
                    Description = "Jump right to next meaningfully different cell", Enabled = true } },
                { "JumpLeft", new ShortcutDefinition { Command = "JumpLeft", Keys = "^%{LEFT}", Category = "Navigation",
                    Description = "Jump left to next meaningfully different cell", Enabled = true } },
                { "JumpDown", new ShortcutDefinition { Command = "JumpDown", Keys = "^%{DOWN}", Category = "Navigation",
                    Description = "Jump down to next meaningfully different cell", Enabled = true } },
                { "JumpUp", new ShortcutDefinition { Command = "JumpUp", Keys = "^%{UP}", Category = "Navigation",
                    Description = "Jump up to next meaningfully different cell", Enabled = true } },
                { "SuperFind", new ShortcutDefinition { Command = "SuperFind", Keys = "^%f", Category = "Navigation",
                    Description = "Super Find dialog", Enabled = true } },

                // ROW & COLUMN
                { "RowHeightCycle", new ShortcutDefinition { Command = "RowHeightCycle", Keys = "%+{PGUP}", Category = "Rows & Columns",
                    Description = "Cycle through row heights", Enabled = true } },
                { "ColumnWidthCycle", new ShortcutDefinition { Command = "ColumnWidthCycle", Keys = "^%+{PGUP}", Category = "Rows & Columns",
                    Description = "Cycle through column widths", Enabled = true } },
                { "AutoFitHeight", new ShortcutDefinition { Command = "AutoFitHeight", Keys = "%+{PGDN}", Category = "Rows & Columns",
                    Description = "AutoFit row heights", Enabled = true } },
                { "AutoFitWidth", new ShortcutDefinition { Command = "AutoFitWidth", Keys = "^%+{PGDN}", Category = "Rows & Columns",
                    Description = "AutoFit column widths", Enabled = true } },
                { "InsertRow", new ShortcutDefinition { Command = "InsertRow", Keys = "%+{INSERT}", Category = "Rows & Columns",
                    Description = "Insert row(s) above selection", Enabled = true } },
                { "InsertColumn", new ShortcutDefinition { Command = "InsertColumn", Keys = "^%+{INSERT}", Category = "Rows & Columns",
                    Description = "Insert column(s) left of selection", Enabled = true } },
                { "DeleteRow", new ShortcutDefinition { Command = "DeleteRow", Keys = "%+{DELETE}", Category = "Rows & Columns",
                    Description = "Delete selected rows", Enabled = true } },
                { "DeleteColumn", new ShortcutDefinition { Command = "DeleteColumn", Keys = "^%+{DELETE}", Category = "Rows & Columns",
                    Description = "Delete selected columns", Enabled = true } },
                { "GroupRow", new ShortcutDefinition { Command = "GroupRow", Keys = "%+{RIGHT}", Category = "Rows & Columns",
                    Description = "Group selected row(s)", Enabled = true } },
                { "GroupColumn", new ShortcutDefinition { Command = "GroupColumn", Keys = "%+{DOWN}", Category = "Rows & Columns",
                    Description = "Group selected column(s)", Enabled = true } },
                { "UngroupRow", new ShortcutDefinition { Command = "UngroupRow", Keys = "%+{LEFT}", Category = "Rows & Columns",
                    Description = "Ungroup selected row(s)", Enabled = true } },
                { "UngroupColumn", new ShortcutDefinition { Command = "UngroupColumn", Keys = "%+{UP}", Category = "Rows & Columns",
                    Description = "Ungroup selected column(s)", Enabled = true } },
                { "HideRow", new ShortcutDefinition { Command = "HideRow", Keys = "%+{HOME}", Category = "Rows & Columns",
                    Description = "Hide selected row(s)", Enabled = true } },
                { "HideColumn", new ShortcutDefinition { Command = "HideColumn", Keys = "^%+{HOME}", Category = "Rows & Columns",
                    Description = "Hide selected column(s)", Enabled = true } },
                { "UnhideRow", new ShortcutDefinition { Command = "UnhideRow", Keys = "%+{END}", Category = "Rows & Columns",
                    Description = "Unhide selected row(s)", Enabled = true } },
                { "UnhideColumn", new ShortcutDefinition { Command = "UnhideColumn", Keys = "^%+{END}", Category = "Rows & Columns",
                    Description = "Unhide selected column(s)", Enabled = true } },
                { "ExpandAllRows", new ShortcutDefinition { Command = "ExpandAllRows", Keys = "%+=", Category = "Rows & Columns",
                    Description = "Expand all grouped rows", Enabled = true } },
                { "ExpandAllColumns", new ShortcutDefinition { Command = "ExpandAllColumns", Keys = "^%+=", Category = "Rows & Columns",
                    Description = "Expand all grouped columns", Enabled = true } },
                { "CollapseAllRows", new ShortcutDefinition { Command = "CollapseAllRows", Keys = "%+-", Category = "Rows & Columns",
                    Description = "Collapse all grouped rows", Enabled = true } },
                { "CollapseAllColumns", new ShortcutDefinition { Command = "CollapseAllColumns", Keys = "^%+-", Category = "Rows & Columns",
                    Description = "Collapse all grouped columns", Enabled = true } },
                { "ProperHide", new ShortcutDefinition { Command = "ProperHide", Keys = "^%h", Category = "Rows & Columns",
                    Description = "Replace hidden rows/cols with grouped & collapsed", Enabled = true } },
                { "CopyRowColumnInfo", new ShortcutDefinition { Command = "CopyRowColumnInfo", Keys = "^%j", Category = "Rows & Columns",
                    Description = "Capture row/column size, hidden, and group state", Enabled = true } },
                { "PasteRowColumnInfo", new ShortcutDefinition { Command = "PasteRowColumnInfo", Keys = "^%k", Category = "Rows & Columns",
                    Description = "Apply captured row/column info to selection", Enabled = true } },

                // UTILITIES
                { "QuickSave", new ShortcutDefinition { Command = "QuickSave", Keys = "^+s", Category = "Utilities",
                    Description = "Quick save without recalculating", Enabled = true } },
                { "QuickSaveAll", new ShortcutDefinition { Command = "QuickSaveAll", Keys = "^%+s", Category = "Utilities",
                    Description = "Quick save all open workbooks", Enabled = true } },
                { "QuickSaveAs", new ShortcutDefinition { Command = "QuickSaveAs", Keys = "%{F12}", Category = "Utilities",
                    Description = "Quick Save As without recalculating", Enabled = true } },
                { "QuickSaveUp", new ShortcutDefinition { Command = "QuickSaveUp", Keys = "+{F12}", Category = "Utilities",
                    Description = "Quick save as new version", Enabled = true } },
                { "Reopen", new ShortcutDefinition { Command = "Reopen", Keys = "^%+o", Category = "Utilities",
                    Description = "Close and reopen active workbook", Enabled = true } },
                { "DeleteCommentsNotes", new ShortcutDefinition { Command = "DeleteCommentsNotes", Keys = "^%+d", Category = "Utilities",
                    Description = "Delete comments and notes from selection", Enabled = true } },

                // EXPORT
                { "ExportToPPT", new ShortcutDefinition { Command = "ExportToPPT", Keys = "^%+x", Category = "Export",
                    Description = "Quick export to PowerPoint", Enabled = true } },
                { "ExportToWord", new ShortcutDefinition { Command = "ExportToWord", Keys = "^%+y", Category = "Export",
                    Description = "Quick export to Word", Enabled = true } }
            };

            // The copy is rebuilt on every call, so after ResetAll the defaults and the live table
            // again start out identical but share no objects.
            _defaultShortcuts = new Dictionary<string, ShortcutDefinition>();
            foreach (var kvp in _shortcuts)
            {
                // Each entry gets a new object with copied values, so later in-place edits to the
                // live entries cannot change the defaults that SaveCustomizations compares
                // against.
                _defaultShortcuts[kvp.Key] = new ShortcutDefinition
                {
                    Command = kvp.Value.Command,
                    Keys = kvp.Value.Keys,
                    Category = kvp.Value.Category,
                    Description = kvp.Value.Description,
                    Enabled = kvp.Value.Enabled
                };
            }
        }

        #endregion
    }
}
