using RalteRel.Core.Abstractions;

namespace RalteRel.Business;

/// <summary>
/// Production <see cref="IClock"/> بر پایه ساعت سیستم.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    /// <summary>
    /// Today uses the machine's local date, so it can differ from UtcNow's date.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
}
