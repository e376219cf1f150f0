/*
 * Reports each non-ignored table whose cells do not all share the same four margins. Each cell's
 * left, top, right and bottom margins are formatted to one decimal and joined into a single key in
 * a set, and a second distinct key reports the table once.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags tables whose cell margins differ from each other.
    /// Anchor is the table.
    /// </summary>
    public sealed class TableCellMarginsRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.table_cell_margins";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.Table == null || shape.Table.Cells == null) continue;

                    // A table with zero or one cell holds at most one key and is never reported;
                    // margins of 7.2 and 7.3 form different keys and trigger a result.
                    var distinct = new HashSet<string>();
                    foreach (var cell in shape.Table.Cells)
                    {
                        // Round to 0.1pt to avoid noise from EMU/points conversions.
                        distinct.Add($"{cell.MarginLeftPt:F1}/{cell.MarginTopPt:F1}/{cell.MarginRightPt:F1}/{cell.MarginBottomPt:F1}");
                        // One mismatch already decides the result, so the rest of a large table is
                        // not scanned.
                        if (distinct.Count > 1) break;
                    }
                    if (distinct.Count > 1)
                    {
                        yield return CreateResult(slide, shape,
                            $"Table '{shape.Name}' has inconsistent cell margins.",
                            "Standardize cell margins across the table.");
                    }
                }
            }
        }
    }
}
