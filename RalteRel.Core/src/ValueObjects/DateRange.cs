namespace RalteRel.Core.ValueObjects;

/// <summary>
/// An inclusive date window. Used by reports, invoice date filters,
/// and shift queries. Always closed-closed: both <see cref="Start"/> and
/// <see cref="End"/> are part of the range.
/// </summary>
/// <remarks>
/// Iteration: yield <c>d</c> for each <c>d</c> from <c>Start</c> to <c>End</c>
/// — implement an iterator at the call site; this type intentionally
/// does not implement IEnumerable so it stays a pure value object.
/// </remarks>
public readonly record struct DateRange
{
    /// <summary>First date in the range (inclusive).</summary>
    public DateOnly Start { get; }

    /// <summary>Last date in the range (inclusive).</summary>
    public DateOnly End   { get; }

    /// <summary>Construct from explicit start/end. Throws if end is before start.</summary>
    public DateRange(DateOnly start, DateOnly end)
    {
        // Enforces Start <= End, so LengthInDays is at least 1. default(DateRange) skips this
        // check but still has Start == End.
        if (end < start)
            throw new ArgumentException("DateRange end must be on or after start.", nameof(end));
        Start = start;
        End   = end;
    }

    /// <summary>Number of days the range covers (1 for same-day ranges).</summary>
    public int LengthInDays => End.DayNumber - Start.DayNumber + 1;

    /// <summary>True if the given date falls inside this range.</summary>
    public bool Contains(DateOnly date) => date >= Start && date <= End;

    /// <summary>True if the two ranges share at least one date.</summary>
    public bool Overlaps(DateRange other) =>
        Start <= other.End && other.Start <= End;

    /// <summary>Today only — the overload taking a date keeps tests deterministic.</summary>
    public static DateRange Today() => Today(DateOnly.FromDateTime(DateTime.Today));
    /// <inheritdoc cref="Today()"/>
    public static DateRange Today(DateOnly today) => new(today, today);

    /// <summary>Yesterday only.</summary>
    public static DateRange Yesterday() => Yesterday(DateOnly.FromDateTime(DateTime.Today));
    /// <inheritdoc cref="Yesterday()"/>
    public static DateRange Yesterday(DateOnly today)
    {
        var d = today.AddDays(-1);
        return new DateRange(d, d);
    }

    /// <summary>Current week (Saturday through Friday — the usual convention in Arab countries).</summary>
    public static DateRange ThisWeek() => ThisWeek(DateOnly.FromDateTime(DateTime.Today));
    /// <inheritdoc cref="ThisWeek()"/>
    public static DateRange ThisWeek(DateOnly today)
    {
        // DayOfWeek runs Sunday=0 to Saturday=6, and adding 1 mod 7 moves Saturday to 0. A
        // Wednesday (3) gives 4, so stepping back 4 days reaches the Saturday that opens the week.
        int dow = ((int)today.DayOfWeek + 1) % 7; // Saturday=0, Friday=6
        var saturday = today.AddDays(-dow);
        // Six days after that Saturday is the Friday, which makes a 7-day inclusive range.
        return new DateRange(saturday, saturday.AddDays(6));
    }

    /// <summary>Calendar month containing today.</summary>
    public static DateRange ThisMonth() => ThisMonth(DateOnly.FromDateTime(DateTime.Today));
    /// <inheritdoc cref="ThisMonth()"/>
    public static DateRange ThisMonth(DateOnly today)
    {
        var first = new DateOnly(today.Year, today.Month, 1);
        // Going to the first of next month and back one day gives the true last day, such as 29
        // for a leap-year February, without a per-month table.
        var last  = first.AddMonths(1).AddDays(-1);
        return new DateRange(first, last);
    }

    /// <summary>Calendar year containing today.</summary>
    public static DateRange ThisYear() => ThisYear(DateOnly.FromDateTime(DateTime.Today));
    /// <inheritdoc cref="ThisYear()"/>
    public static DateRange ThisYear(DateOnly today)
        => new(new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31));

    /// <summary>User-supplied range — purely an alias for the constructor.</summary>
    public static DateRange Custom(DateOnly start, DateOnly end) => new(start, end);

    /// <inheritdoc/>
    public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Start:yyyy-MM-dd}..{End:yyyy-MM-dd}");
}
