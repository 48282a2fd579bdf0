/*
 * Keeps one fiscal period row per year and month and moves it between open and closed. Listing a
 * year adds and saves any missing months as open periods. Close and reopen return a failure when
 * the row is absent. Closing needs the period open and free of draft journal entries dated inside
 * it, then stamps the time and user. Reopening refuses locked periods. Each change is saved in one
 * call and logged with the user name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting.Close;

public sealed class PeriodCloseService : IPeriodCloseService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<PeriodCloseService> _logger;

    public PeriodCloseService(RalteRelDbContext db, IClock clock, ICurrentUser currentUser, ILogger<PeriodCloseService> logger)
    { _db = db; _clock = clock; _currentUser = currentUser; _logger = logger; }

    public async Task<List<FiscalPeriod>> GetPeriodsAsync(int year, CancellationToken ct = default)
    {
        // Auto-create the 12 periods if missing
        var existing = await _db.FiscalPeriods.Where(p => p.Year == year).OrderBy(p => p.Month).ToListAsync(ct);
        // ToDictionary throws if two stored rows share a month for the same year.
        var existingMonths = existing.ToDictionary(p => p.Month);
        for (int m = 1; m <= 12; m++)
        {
            if (!existingMonths.ContainsKey(m))
            {
                // Each new period spans the whole calendar month, e.g. February 2024 runs from the
                // 1st to the 29th; a year outside 1 to 9999 makes the date calls throw.
                var fp = new FiscalPeriod
                {
                    Year = year, Month = m,
                    StartDate = new DateOnly(year, m, 1),
                    EndDate = new DateOnly(year, m, DateTime.DaysInMonth(year, m)),
                    Status = FiscalPeriodStatus.Open
                };
                _db.FiscalPeriods.Add(fp);
                existing.Add(fp);
            }
        }
        await _db.SaveChangesAsync(ct);
        return existing.OrderBy(p => p.Month).ToList();
    }

    public async Task<Result> CloseMonthAsync(int year, int month, CancellationToken ct = default)
    {
        var period = await _db.FiscalPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
        if (period is null) return Result.Fail("الفترة غير موجودة.");
        // Only Open periods can close, so Closed and Locked both fail here.
        if (period.Status != FiscalPeriodStatus.Open) return Result.Fail("الفترة مغلقة بالفعل.");

        var startDt = period.StartDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // MaxValue makes the window include the last day's final tick, e.g. March runs from 1
        // March 00:00 to 31 March 23:59:59.9999999 UTC, both ends inclusive.
        var endDt = period.EndDate.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var hasUnposted = await _db.JournalEntries.AnyAsync(e =>
            e.EntryDate >= startDt && e.EntryDate <= endDt && e.Status == JournalStatus.Draft, ct);
        // Any draft in the window blocks the close, and nothing is changed.
        if (hasUnposted) return Result.Fail("توجد قيود غير مرحّلة في الفترة. رحّلها أولاً.");

        period.Status = FiscalPeriodStatus.Closed;
        period.ClosedAt = _clock.UtcNow;
        period.ClosedBy = _currentUser.UserId;
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Closed period {Month}/{Year} by {User}.", month, year, _currentUser.Username);
        return Result.Ok();
    }

    public async Task<Result> ReopenAsync(int year, int month, CancellationToken ct = default)
    {
        var period = await _db.FiscalPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
        if (period is null) return Result.Fail("الفترة غير موجودة.");
        if (period.Status == FiscalPeriodStatus.Locked) return Result.Fail("الفترة مقفلة سنوياً ولا يمكن فتحها.");
        // Reopening an already open period succeeds without saving or logging.
        if (period.Status == FiscalPeriodStatus.Open) return Result.Ok();

        period.Status = FiscalPeriodStatus.Open;
        // Only a Closed period reaches here; its close time and user are cleared.
        period.ClosedAt = null;
        period.ClosedBy = null;
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Reopened period {Month}/{Year} by {User}.", month, year, _currentUser.Username);
        return Result.Ok();
    }
}
