/*
 * Tests KeyboardHookManager's chord parsing and dispatch. A registered chord string runs its
 * action only when ProcessKeyDown sees the same key with the same modifier flags, and every
 * default shortcut must parse to a bindable chord.
 */
using System.Linq;
using System.Windows.Forms;
using Velrinex.Excel.Services;
using Xunit;

namespace Velrinex.Tests
{
    public class KeyboardHookManagerTests
    {
        [Fact]
        public void BoundChord_RunsOnItsKeyOnly_UntilUnregistered()
        {
            var hook = new KeyboardHookManager();
            int runs = 0;
            hook.RegisterBinding("^+4", () => runs++);
            hook.Install();   // no user32 here: stays uninstalled, bindings still dispatch

            // "^+4" needs both Control and Shift, so the call with only the first flag set does
            // not match, returns false and leaves runs at 0.
            Assert.False(hook.ProcessKeyDown((int)Keys.D4, true, false, false));
            Assert.True(hook.ProcessKeyDown((int)Keys.D4, true, true, false));
            Assert.Equal(1, runs);

            hook.UnregisterBinding("^+4");
            Assert.False(hook.ProcessKeyDown((int)Keys.D4, true, true, false));
            Assert.Equal(1, runs);
            hook.Dispose();
        }

        [Fact]
        public void ParseChord_ReadsOnKeySyntax()
        {
            // ^ adds Control, % adds Alt and + adds Shift, while braces name a key.
            Assert.Equal(Keys.Control | Keys.Alt | Keys.OemOpenBrackets, KeyboardHookManager.ParseChord("^%{[}"));
            Assert.Equal(Keys.Shift | Keys.Alt | Keys.PageUp, KeyboardHookManager.ParseChord("%+{PGUP}"));
            Assert.Equal(Keys.Alt | Keys.F12, KeyboardHookManager.ParseChord("%{F12}"));
            // A chord with no key, or with an unknown key name, parses to Keys.None.
            Assert.Equal(Keys.None, KeyboardHookManager.ParseChord("^+"));
            Assert.Equal(Keys.None, KeyboardHookManager.ParseChord("^{NOSUCHKEY}"));
        }

        [Fact]
        public void EveryDefaultShortcut_IsAChordTheHookCanBind()
        {
            var shortcuts = new ShortcutManager(new Microsoft.Office.Interop.Excel.Application(), _ => { });

            // Collects the default shortcuts whose key strings do not parse to a chord.
            var unbindable = shortcuts.GetDefaults().Values.Where(s => KeyboardHookManager.ParseChord(s.Keys) == Keys.None).Select(s => s.Keys);

            Assert.Empty(unbindable);
        }
    }
}
