/*
 * Ribbon callbacks for formula auditing and model visualizations, part of the ExcelRibbon class.
 * Audit buttons pass the active cell, sheet or selected range to the add-in's audit service. Trace
 * results go through PickAndGo, which lists them in a TraceDialog and jumps to the one chosen.
 * Visualization buttons all go through RunVisualization, which asks before a very large scope,
 * runs the work under a progress window, then shows or hides one reused legend window. Every
 * callback swallows exceptions, so a failure ends the action without a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Velrinex.Excel.Dialogs;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        /// <summary>
        /// Compared with the service's estimate of cells in scope. Above one million, the user must
        /// confirm before the run.
        /// </summary>
        private const long LargeScopeCells = 1000000;   // cells in scope past which a visualization asks first
        /// <summary>
        /// One legend window shared by all visualizations. It is created on first need and again
        /// after it has been disposed.
        /// </summary>
        private LegendForm _legendForm;

        /// <summary>
        /// Null when ThisAddIn is null. Any member call through it then throws, and the callback's
        /// catch swallows that.
        /// </summary>
        private static FormulaAuditService Audit => Globals.ThisAddIn?.AuditService;

        // ================================================================
        //  J16 Formula audit / trace
        // ================================================================

        public void TraceIn_Click(IRibbonControl control)
        {
            // The active cell is read once, so the dialog title and the trace refer to the same
            // cell.
            try { Excel.Range cell = App.ActiveCell; PickAndGo("Trace Precedents", cell, Audit.GetPrecedents(cell)); } catch (Exception) { }
        }

        public void TraceOut_Click(IRibbonControl control)
        {
            try { Excel.Range cell = App.ActiveCell; PickAndGo("Trace Dependents", cell, Audit.GetDependents(cell)); } catch (Exception) { }
        }

        public void ModelCheck_Click(IRibbonControl control)
        {
            try
            {
                // Findings are gathered before the uniformulas visualization runs, and the message
                // box shows only after it, so the amber highlighting is already in place when the
                // message appears.
                List<string> findings = Audit.CheckModel((Excel.Worksheet)App.ActiveSheet);
                RunVisualization("Model Check", p => Visualization.ShowUniformulas(p));
                // At most 25 findings are listed. For example, 30 findings show 25 lines plus "…
                // and 5 more".
                string text = findings.Count == 0 ? "No errors or hard-coded numbers in formulas found."
                    : string.Join(Environment.NewLine, findings.Take(25)) + (findings.Count > 25 ? Environment.NewLine + "… and " + (findings.Count - 25) + " more" : "");
                MessageBox.Show(text + Environment.NewLine + Environment.NewLine + "One-off (inconsistent) formulas are highlighted in amber.",
                    "Velrinex — Model Check", MessageBoxButtons.OK, findings.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception) { }
        }

        public void SimplifyFormula_Click(IRibbonControl control)
        {
            try { Audit.SimplifyFormula(App.ActiveCell); } catch (Exception) { }
        }

        public void LastAuditedCell_Click(IRibbonControl control)
        {
            try { Audit.GoToLastAuditedCell(); } catch (Exception) { }
        }

        public void AutoTracePrecedents_Click(IRibbonControl control)
        {
            try
            {
                // Flips the setting and, when a range is selected, applies it to that range at
                // once instead of waiting for the next selection change. InvalidateRibbon comes
                // last.
                Audit.IsAutoTracePrecedentsEnabled = !Audit.IsAutoTracePrecedentsEnabled;
                if (SelectedRange != null) Audit.AutoTraceOnSelectionChange(SelectedRange);
                InvalidateRibbon();
            }
            catch (Exception) { }
        }

        public void AutoTraceDependents_Click(IRibbonControl control)
        {
            try
            {
                // Same as the precedents toggle, for dependents.
                Audit.IsAutoTraceDependentsEnabled = !Audit.IsAutoTraceDependentsEnabled;
                if (SelectedRange != null) Audit.AutoTraceOnSelectionChange(SelectedRange);
                InvalidateRibbon();
            }
            catch (Exception) { }
        }

        public void ShowAllPrecedents_Click(IRibbonControl control)
        {
            // Does nothing when no range is selected.
            try { if (SelectedRange != null) Audit.ShowAllPrecedents(SelectedRange); } catch (Exception) { }
        }

        public void ShowAllDependents_Click(IRibbonControl control)
        {
            try { if (SelectedRange != null) Audit.ShowAllDependents(SelectedRange); } catch (Exception) { }
        }

        public void ClearArrows_Click(IRibbonControl control)
        {
            try { Audit.ClearArrows(App.ActiveSheet as Excel.Worksheet); } catch (Exception) { }
        }

        public void FindInconsistencies_Click(IRibbonControl control)
        {
            RunVisualization("Find Inconsistencies", p => Visualization.ShowUniformulas(p));
        }

        public void FormulaFlow_Click(IRibbonControl control)
        {
            // Runs the same Formula Flow visualization as the button in the visualizations group.
            VizFormulaFlow_Click(control);
        }

        /// <summary>
        /// Lists the cells a trace found; the chosen one is selected (the start is remembered for
        /// Last Audited Cell).
        /// </summary>
        private static void PickAndGo(string title, Excel.Range cell, List<Excel.Range> found)
        {
            // An empty trace shows a message naming the cell in relative A1 form instead of
            // opening an empty list.
            if (found.Count == 0)
            {
                MessageBox.Show("Nothing found for " + cell.Address[false, false] + ".", "Velrinex — " + title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Items are sheet-qualified, for example Sheet2!B4. They keep the order of found, so
            // list index i maps back to found[i].
            var items = found.Select(r => r.Worksheet.Name + "!" + r.Address[false, false]).ToList();
            using (var dialog = new TraceDialog(title + " — " + cell.Address[false, false], items))
            {
                // SelectedIndex is -1 when nothing is chosen, and then nothing happens even on OK.
                if (dialog.ShowDialog() == DialogResult.OK && dialog.SelectedIndex >= 0)
                    Audit.GoTo(found[dialog.SelectedIndex]);
            }
        }

        // ================================================================
        //  J17 Visualizations
        // ================================================================

        public void VizDependencyDirect_Click(IRibbonControl control) { ShowDependencyDensity(DependencyMetric.Direct); }

        public void VizDependencyReach_Click(IRibbonControl control) { ShowDependencyDensity(DependencyMetric.TotalReach); }

        public void VizDependencyOutputs_Click(IRibbonControl control) { ShowDependencyDensity(DependencyMetric.ReachToOutputs); }

        public void VizUniformulas_Click(IRibbonControl control)
        {
            RunVisualization("Uniformulas", p => Visualization.ShowUniformulas(p));
        }

        public void VizFormulaFlow_Click(IRibbonControl control)
        {
            // The selected range is read here, before the progress window opens, and the lambda
            // uses that captured value.
            Excel.Range selection = SelectedRange;
            RunVisualization("Formula Flow", p => Visualization.ShowFormulaFlow(selection, p));
        }

        public void VizFunctionalMap_Click(IRibbonControl control)
        {
            RunVisualization("Functional Map", p => Visualization.ShowFunctionalMap(p));
        }

        public void VizMagnitudeMap_Click(IRibbonControl control)
        {
            RunVisualization("Magnitude Map", p => Visualization.ShowMagnitudeMap(p));
        }

        public void VizKeyInputsDriver_Click(IRibbonControl control)
        {
            RunVisualization("Key Inputs Driver", p => Visualization.ShowKeyInputsDriver(p));
        }

        public void VizClear_Click(IRibbonControl control)
        {
            try
            {
                Visualization.ClearVisualization();
                _legendForm?.Hide();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Toggle callback. The pressed state is stored on the service, and GetPressed reads it
        /// back.
        /// </summary>
        public void VizScopeWorkbook_Click(IRibbonControl control, bool pressed)
        {
            try { Visualization.WholeWorkbook = pressed; } catch (Exception) { }
        }

        public bool VizScopeWorkbook_GetPressed(IRibbonControl control)
        {
            // Reads the backing field, so this returns false while no service exists.
            return _visualizationService != null && _visualizationService.WholeWorkbook;
        }

        private void ShowDependencyDensity(DependencyMetric metric)
        {
            // The metric is set on the shared service right before drawing, so each button draws
            // with its own metric.
            RunVisualization("Dependency Density", p => { Visualization.Metric = metric; Visualization.ShowDependencyDensity(p); });
        }

        /// <summary>
        /// Runs a visualization under a progress window (asking first when the scope is very
        /// large), then shows its legend.
        /// </summary>
        private void RunVisualization(string title, Action<IVizProgress> show)
        {
            try
            {
                // The scope estimate runs before any progress window. Answering No skips the work
                // and leaves the current legend as it was.
                if (Visualization.EstimateScopeCellCount() > LargeScopeCells
                    && MessageBox.Show("The analysis covers a very large range and may take a while. Continue?", "Velrinex — " + title,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The using block disposes the progress form when the visualization returns or
                // throws.
                using (var progress = new ProgressForm(title))
                {
                    progress.Show();
                    show(progress);
                }
                // A null legend title means this run has no legend, so any earlier legend is
                // hidden.
                if (Visualization.LegendTitle == null) { _legendForm?.Hide(); return; }
                // A new window is made only if none exists yet or the old one was disposed.
                // Otherwise the same window is refilled and shown.
                if (_legendForm == null || _legendForm.IsDisposed) _legendForm = new LegendForm();
                _legendForm.SetLegend(Visualization.LegendTitle, Visualization.Legend);
                _legendForm.Show();
            }
            catch (Exception) { }
        }
    }
}
