// Stand-in for the Office object model (host code, not project code): Range members the edit tools call.
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Range
    {
        /// <summary>
        /// The array formula's block that holds the first cell: the rectangle of array cells with
        /// its formula around it. COMException when the cell is not part of an array, as in Excel.
        /// </summary>
        public Range CurrentArray
        {
            get
            {
                var start = Sheet.GetCell(First.R1, First.C1, false);
                if (start == null || !start.IsArray) throw new COMException("No cells were found.", unchecked((int)0x800A03EC));
                bool Same(int r, int c)
                {
                    var cell = r < 1 || c < 1 ? null : Sheet.GetCell(r, c, false);
                    return cell != null && cell.IsArray && cell.Formula == start.Formula;
                }
                int r1 = First.R1, c1 = First.C1, r2 = r1, c2 = c1;
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    if (Enumerable.Range(c1, c2 - c1 + 1).All(c => Same(r1 - 1, c))) { r1--; grown = true; }
                    if (Enumerable.Range(c1, c2 - c1 + 1).All(c => Same(r2 + 1, c))) { r2++; grown = true; }
                    if (Enumerable.Range(r1, r2 - r1 + 1).All(r => Same(r, c1 - 1))) { c1--; grown = true; }
                    if (Enumerable.Range(r1, r2 - r1 + 1).All(r => Same(r, c2 + 1))) { c2++; grown = true; }
                }
                return new Range(Sheet, new Rect(r1, c1, r2, c2));
            }
        }
    }
}
