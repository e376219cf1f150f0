using System;
using Microsoft.Office.Core;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Cell format cycles (J5) and text formatting (J6): each callback forwards the selection to
    /// the format cycle service.
    /// </summary>
    public partial class ExcelRibbon
    {
        /// <summary>
        /// Cycles the outside borders of the selection.
        /// </summary>
        public void BorderCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleBorder(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the top border of the selection.
        /// </summary>
        public void TopBorder_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleDirectionalBorder(SelectedRange, Excel.XlBordersIndex.xlEdgeTop); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the bottom border of the selection.
        /// </summary>
        public void BottomBorder_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleDirectionalBorder(SelectedRange, Excel.XlBordersIndex.xlEdgeBottom); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the left border of the selection.
        /// </summary>
        public void LeftBorder_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleDirectionalBorder(SelectedRange, Excel.XlBordersIndex.xlEdgeLeft); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the right border of the selection.
        /// </summary>
        public void RightBorder_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleDirectionalBorder(SelectedRange, Excel.XlBordersIndex.xlEdgeRight); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the inside borders of the selection.
        /// </summary>
        public void InsideBorders_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleInsideBorders(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the named cell styles.
        /// </summary>
        public void StyleCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleStyle(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the horizontal alignment.
        /// </summary>
        public void AlignmentCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleAlignment(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the vertical alignment.
        /// </summary>
        public void VerticalCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleVerticalAlignment(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the underline styles.
        /// </summary>
        public void UnderlineCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleUnderline(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles merge options.
        /// </summary>
        public void MergeCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleMerge(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the left indent.
        /// </summary>
        public void IndentCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleIndent(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the right indent.
        /// </summary>
        public void RightIndentCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleRightIndent(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles bold and italic.
        /// </summary>
        public void FontStyleCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleFontStyle(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the font size through a fixed list.
        /// </summary>
        public void FontSizeCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleFontSize(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Increases the font size by one point.
        /// </summary>
        public void IncreaseFont_Click(IRibbonControl control)
        {
            try { FormatCycles.IncreaseFontSize(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Decreases the font size by one point.
        /// </summary>
        public void DecreaseFont_Click(IRibbonControl control)
        {
            try { FormatCycles.DecreaseFontSize(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Enlarges the fonts and row heights of the selection.
        /// </summary>
        public void IncreaseTableSize_Click(IRibbonControl control)
        {
            try { FormatCycles.IncreaseTableSize(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Shrinks the fonts and row heights of the selection.
        /// </summary>
        public void DecreaseTableSize_Click(IRibbonControl control)
        {
            try { FormatCycles.DecreaseTableSize(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Captures the selection's formats for the paintbrush.
        /// </summary>
        public void PaintbrushCapture_Click(IRibbonControl control)
        {
            try { FormatCycles.PaintbrushCapture(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Applies the next captured format to the selection.
        /// </summary>
        public void PaintbrushCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.PaintbrushApply(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Toggles text wrap on the selection. A mixed selection (WrapText reads null) gets wrap on.
        /// </summary>
        public void WrapText_Click(IRibbonControl control)
        {
            Excel.Range range = SelectedRange;
            if (range == null)
                return;

            try { range.WrapText = !(range.WrapText is bool wrap && wrap); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the text case.
        /// </summary>
        public void CaseCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleCase(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles list prefixes (bullet, dash, numbered, none).
        /// </summary>
        public void ListCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleList(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Adds or removes leader dots.
        /// </summary>
        public void LeaderDots_Click(IRibbonControl control)
        {
            try { FormatCycles.ToggleLeaderDots(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Cycles the superscripted footnote number format.
        /// </summary>
        public void FootnoteCycle_Click(IRibbonControl control)
        {
            try { FormatCycles.CycleFootnote(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Toggles superscript.
        /// </summary>
        public void FootnoteToggle_Click(IRibbonControl control)
        {
            try { FormatCycles.ToggleFootnote(SelectedRange); } catch (Exception) { }
        }

        /// <summary>
        /// Adds or removes the sum bar over the selection.
        /// </summary>
        public void SumBar_Click(IRibbonControl control)
        {
            try { FormatCycles.ToggleSumBar(SelectedRange); } catch (Exception) { }
        }
    }
}
