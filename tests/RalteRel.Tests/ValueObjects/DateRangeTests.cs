/*
 * Pins down DateRange rules. Construction rejects an end before the start. Both ends count for
 * length, containment and overlap. The calendar presets span a whole week, month or year around a
 * given day, and ranges print as "start..end".
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.ValueObjects;

public class DateRangeTests
{
    private static DateOnly D(string s) => DateOnly.Parse(s);
    private static DateRange R(string a, string b) => new(D(a), D(b));

    [Fact]
    public void End_before_start_is_refused() =>
        Assert.Throws<ArgumentException>(() => R("2025-01-02", "2025-01-01"));

    /// <summary>
    /// Ranges that share only one boundary day still overlap, while a one-day gap means no overlap.
    /// </summary>
    [Fact]
    public void Range_is_inclusive_at_both_ends()
    {
        var r = R("2025-01-10", "2025-01-20");
        // The ends are ten days apart, and counting the end day inclusively gives 11.
        Assert.Equal(11, r.LengthInDays);
        Assert.Equal(1, R("2025-01-10", "2025-01-10").LengthInDays);
        Assert.True(r.Contains(D("2025-01-10")) && r.Contains(D("2025-01-20")));
        Assert.False(r.Contains(D("2025-01-09")) || r.Contains(D("2025-01-21")));
        Assert.True(r.Overlaps(R("2025-01-20", "2025-01-25")) && r.Overlaps(R("2025-01-01", "2025-01-10")));
        Assert.False(r.Overlaps(R("2025-01-21", "2025-01-25")) || r.Overlaps(R("2025-01-01", "2025-01-09")));
    }

    /// <summary>
    /// Weeks start on Saturday, so the first day, the last day and a mid-week day of one week all
    /// map to the same range.
    /// </summary>
    [Theory]
    [InlineData("2025-01-01", "2024-12-28..2025-01-03")] // Wednesday
    [InlineData("2024-12-28", "2024-12-28..2025-01-03")] // Saturday
    [InlineData("2025-01-03", "2024-12-28..2025-01-03")] // Friday
    public void ThisWeek_runs_saturday_to_friday(string today, string expected) =>
        Assert.Equal(expected, DateRange.ThisWeek(D(today)).ToString());

    [Fact]
    public void Calendar_presets_cover_whole_periods()
    {
        // 2024 is a leap year, so February ends on the 29th.
        Assert.Equal("2024-02-01..2024-02-29", DateRange.ThisMonth(D("2024-02-10")).ToString());
        Assert.Equal("2024-01-01..2024-12-31", DateRange.ThisYear(D("2024-02-10")).ToString());
        // Yesterday crosses the year boundary and still comes out as a one-day range.
        Assert.Equal("2024-12-31..2024-12-31", DateRange.Yesterday(D("2025-01-01")).ToString());
    }
}
