using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Velrinex.Tests
{
    /// <summary>
    /// Answers the modal dialogs and message boxes a job shows: a WinForms timer finds each newly
    /// opened form, hands it to the test and closes it with the test's answer.
    /// </summary>
    internal sealed class ModalDialogs : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();

        /// <summary>The text of every form shown, with its labels' text, in order.</summary>
        public List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// Starts answering: each new form is passed to <paramref name="answer"/>, which may fill
        /// it in and returns the result to close it with (null leaves it open).
        /// </summary>
        public ModalDialogs(Func<Form, DialogResult?> answer)
        {
            // Forms already open (a legend left by an earlier job) are not this job's dialogs.
            _seen.UnionWith(Application.OpenForms.Cast<Form>());
            _timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && _seen.Add(f)).ToList())
                {
                    Shown.Add(form.Text + ": " + MessageText(form) + string.Join(" ", AllControls(form).OfType<Label>().Select(l => l.Text)));
                    var result = answer(form);
                    if (result.HasValue)
                    {
                        form.DialogResult = result.Value;
                        form.Close();
                    }
                }
            };
            _timer.Start();
        }

        // Mono's message box draws its text itself and keeps it in a private field.
        private static string MessageText(Form form)
        {
            return form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? "";
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
