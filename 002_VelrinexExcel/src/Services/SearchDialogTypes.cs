namespace Velrinex.Excel.Services
{

    /// <summary>
    /// Operators for text-based searches.
    /// </summary>
    public enum TextSearchOperator
    {
        /// <summary>Content contains the pattern.</summary>
        Contains,
        /// <summary>Content begins with the pattern.</summary>
        BeginsWith,
        /// <summary>Content ends with the pattern.</summary>
        EndsWith,
        /// <summary>Content does NOT contain the pattern.</summary>
        DoesNotContain,
        /// <summary>Content does NOT begin with the pattern.</summary>
        DoesNotBeginWith,
        /// <summary>Content does NOT end with the pattern.</summary>
        DoesNotEndWith,
        /// <summary>Content exactly matches the pattern.</summary>
        ExactMatch,
        /// <summary>Content matches a regular expression pattern.</summary>
        RegexMatch,
        /// <summary>Content length equals a specified number.</summary>
        LengthEqualTo,
        /// <summary>Content length does NOT equal a specified number.</summary>
        LengthNotEqualTo,
        /// <summary>Content length is greater than a specified number.</summary>
        LengthGreaterThan,
        /// <summary>Content length is greater than or equal to a specified number.</summary>
        LengthGreaterThanOrEqual,
        /// <summary>Content length is less than a specified number.</summary>
        LengthLessThan,
        /// <summary>Content length is less than or equal to a specified number.</summary>
        LengthLessThanOrEqual
    }
    /// <summary>
    /// Flags for targeting specific parts of a cell in text searches.
    /// </summary>
    [System.Flags]
    public enum TextSearchScope
    {
        /// <summary>The text/label displayed in the cell.</summary>
        Text = 1,
        /// <summary>The formula contained in the cell.</summary>
        Formulas = 2,
        /// <summary>Comments attached to the cell.</summary>
        Comments = 4,
        /// <summary>Notes attached to the cell.</summary>
        Notes = 8
    }
    /// <summary>
    /// Operators for value-based searches (numbers, dates, times).
    /// </summary>
    public enum ValueSearchOperator
    {
        /// <summary>Value is equal to.</summary>
        EqualTo,
        /// <summary>Value is not equal to.</summary>
        NotEqualTo,
        /// <summary>Value is greater than.</summary>
        GreaterThan,
        /// <summary>Value is greater than or equal to.</summary>
        GreaterThanOrEqual,
        /// <summary>Value is less than.</summary>
        LessThan,
        /// <summary>Value is less than or equal to.</summary>
        LessThanOrEqual,
        /// <summary>Value is between two values (inclusive).</summary>
        Between
    }
    /// <summary>
    /// Operators for date-based searches.
    /// </summary>
    public enum DateSearchOperator
    {
        /// <summary>
        /// Any is zero, so it is the default for an unset operator. Values are implicit and follow
        /// declaration order, from Any = 0 to IsFriday = 19. Inserting or reordering a member
        /// shifts every later value.
        /// </summary>
        Any,
        On,
        Before,
        OnOrBefore,
        After,
        OnOrAfter,
        Between,
        NotBetween,
        /// <summary>
        /// InTheFuture is 8 and InThePast is 9. The members from here on take no bound dates in
        /// their names, unlike On through NotBetween (1 to 7).
        /// </summary>
        InTheFuture,
        InThePast,
        InYear,
        InMonth,
        InCalendarQuarter,
        /// <summary>
        /// IsWeekday is 13 and IsWeekend is 14. The single-day members follow in weekday order,
        /// from IsMonday = 15 to IsFriday = 19.
        /// </summary>
        IsWeekday,
        IsWeekend,
        IsMonday,
        IsTuesday,
        IsWednesday,
        IsThursday,
        IsFriday
    }
}
