namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// One growth arrow of the Growth Arrow dialog: the periods it joins and the rate it shows.
    /// </summary>
    public class GrowthArrowSpec
    {
        /// <summary>
        /// 1-based period where the arrow starts
        /// </summary>
        public int StartPeriod { get; set; }

        /// <summary>
        /// 1-based period where the arrow ends
        /// </summary>
        public int EndPeriod { get; set; }

        /// <summary>
        /// Growth rate as a fraction (0.05 = 5%)
        /// </summary>
        public double GrowthRate { get; set; }

        /// <summary>
        /// True when the label takes its rate from a worksheet cell
        /// </summary>
        public bool IsLinkedToCell { get; set; }

        /// <summary>
        /// The linked cell ("C5" or "Sheet1!C5"); used when IsLinkedToCell is true
        /// </summary>
        public string LinkedCellAddress { get; set; }
    }
}
