/*
 * Shows a fixed progress dialog for a long-running task and implements IVizProgress. The worker
 * calls Report with a phase text and done/total counts, and polls IsCancelled between steps.
 * Report switches the bar between marquee and continuous modes, estimates the time left from the
 * average time per item, and pumps the message loop at a throttled rate. Because Report touches
 * controls directly and calls DoEvents, it has to run on the UI thread that owns the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Dialogs
{
    public class ProgressForm : Form, IVizProgress
    {
        private readonly ProgressBar _bar;
        private readonly Label _phaseLabel;
        private readonly Label _etaLabel;
        private readonly Button _cancelButton;
        private volatile bool _cancelled;
        /// <summary>
        /// Elapsed time for the ETA is measured from construction, not from the first Report.
        /// </summary>
        private readonly DateTime _start = DateTime.UtcNow;
        /// <summary>
        /// Starts at MinValue, so the first Report always pumps.
        /// </summary>
        private DateTime _lastPump = DateTime.MinValue; // throttle DoEvents

        public ProgressForm(string title)
        {
            Text = string.IsNullOrEmpty(title) ? "Velrinex" : "Velrinex — " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false; MaximizeBox = false; ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(390, 120);
            Font = new Font("Segoe UI", 9f);

            _phaseLabel = new Label { Left = 14, Top = 14, Width = 362, Height = 18, Text = "Working…", AutoEllipsis = true };
            _bar = new ProgressBar { Left = 14, Top = 40, Width = 362, Height = 18, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 40 };
            _etaLabel = new Label { Left = 14, Top = 64, Width = 362, Height = 18, ForeColor = Color.DimGray, Text = "" };
            _cancelButton = new Button { Text = "Cancel", Width = 86, Height = 26, Left = 290, Top = 86 };
            // Cancelling only sets a flag and is never undone. The work stops only when the caller
            // next checks IsCancelled, and disabling the button makes repeat clicks do nothing.
            _cancelButton.Click += (s, e) => { _cancelled = true; _cancelButton.Enabled = false; _phaseLabel.Text = "Cancelling…"; };

            Controls.Add(_phaseLabel);
            Controls.Add(_bar);
            Controls.Add(_etaLabel);
            Controls.Add(_cancelButton);
        }

        public bool IsCancelled { get { return _cancelled; } }

        /// <summary>
        /// A total of zero or less means the amount of work is unknown, so the bar goes back to
        /// marquee and the ETA text is left as it was.
        /// </summary>
        public void Report(string phase, int done, int total)
        {
            if (!string.IsNullOrEmpty(phase)) _phaseLabel.Text = phase;
            if (total > 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
                if (_bar.Maximum != total) _bar.Maximum = total;
                // ProgressBar.Value throws if it is outside Minimum..Maximum, so done is clamped
                // into 0..total.
                _bar.Value = Math.Max(0, Math.Min(total, done));
                TimeSpan elapsed = DateTime.UtcNow - _start;
                if (done > 0 && done < total)
                {
                    // This is the average seconds per item times the items left. For example, 10s
                    // elapsed with done 25 of 100 gives 10/25*75 = 30s, shown as "25% — about 30s
                    // remaining".
                    TimeSpan remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds / done * (total - done));
                    int pct = (int)(100.0 * done / total);
                    _etaLabel.Text = string.Format("{0}% — about {1} remaining", pct, FormatSpan(remaining));
                }
                else if (done >= total) _etaLabel.Text = "Finishing…";
            }
            else if (_bar.Style != ProgressBarStyle.Marquee) _bar.Style = ProgressBarStyle.Marquee;

            // Keep the window live, but pumping DoEvents on EVERY row of a big
            // workbook is itself a big cost. Throttle to ~15 Hz.
            DateTime now = DateTime.UtcNow;
            if ((now - _lastPump).TotalMilliseconds >= 66)
            {
                _lastPump = now;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Picks the largest useful unit. For example, 90s gives "1m 30s" and 3700s gives "1h 01m".
        /// </summary>
        private static string FormatSpan(TimeSpan t)
        {
            if (t.TotalSeconds < 1) return "a moment";
            if (t.TotalSeconds < 60) return string.Format("{0}s", (int)t.TotalSeconds);
            if (t.TotalMinutes < 60) return string.Format("{0}m {1:00}s", (int)t.TotalMinutes, t.Seconds);
            return string.Format("{0}h {1:00}m", (int)t.TotalHours, t.Minutes);
        }
    }
}
