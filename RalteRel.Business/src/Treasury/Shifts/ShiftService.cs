/*
 * Opens, closes and summarizes per-user cash shifts. A user has an open shift while a row they
 * opened has no ClosedAt; OpenAsync refuses a second one and numbers the new shift within the UTC
 * year. CloseAsync stamps the close and saves before SummarizeAsync runs, because the summary
 * window ends at ClosedAt, while GetSummaryAsync summarizes an open shift up to the clock's
 * current time.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Treasury.Shifts;

/// <summary>
/// Opens and closes a user's cash shift. The shift's cash movements are those the user recorded
/// between opening and closing (or now), plus any stamped with the shift's id.
/// </summary>
public sealed class ShiftService : IShiftService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;

    public ShiftService(RalteRelDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<CurrentShiftDto?> GetCurrentAsync(Guid userId, CancellationToken ct = default)
    {
        // If several open shifts exist for the user, the most recently opened one wins.
        var s = await _db.CashShifts.AsNoTracking()
            .Where(x => x.OpenedBy == userId && x.ClosedAt == null)
            .OrderByDescending(x => x.OpenedAt)
            .FirstOrDefaultAsync(ct);
        return s is null ? null : new CurrentShiftDto(s.Id, s.ShiftNumber, s.OpenedAt, s.OpenedBy, s.OpeningBalance);
    }

    public async Task<Result<Guid>> OpenAsync(Guid userId, Money openingBalance, CancellationToken ct = default)
    {
        if (await _db.CashShifts.AnyAsync(x => x.OpenedBy == userId && x.ClosedAt == null, ct))
            return Result<Guid>.Fail("يوجد وردية مفتوحة لهذا المستخدم بالفعل.");

        var now = _clock.UtcNow;
        var prefix = $"SH-{now.Year}-";
        // With 41 numbers already under this year's prefix, the new shift ends in -00042; D5 pads
        // to five digits but does not cap, so a 100000th shift gets six.
        var count = await _db.CashShifts.CountAsync(x => x.ShiftNumber.StartsWith(prefix), ct);
        // ActualCount starts at zero in the opening currency and holds counted cash only once
        // CloseAsync sets it.
        var shift = new CashShift
        {
            ShiftNumber = $"{prefix}{count + 1:D5}",
            OpenedBy = userId,
            OpenedAt = now,
            OpeningBalance = openingBalance,
            ActualCount = Money.Zero(openingBalance.CurrencyCode)
        };
        _db.CashShifts.Add(shift);
        await _db.SaveChangesAsync(ct);
        return Result<Guid>.Ok(shift.Id);
    }

    public async Task<Result<ShiftSummaryDto>> CloseAsync(Guid shiftId, Money actualCount, string? notes, CancellationToken ct = default)
    {
        var shift = await _db.CashShifts.FirstOrDefaultAsync(x => x.Id == shiftId, ct);
        if (shift is null) return Result<ShiftSummaryDto>.Fail("الوردية غير موجودة.");
        if (shift.ClosedAt is not null) return Result<ShiftSummaryDto>.Fail("الوردية مغلقة بالفعل.");

        shift.ClosedAt = _clock.UtcNow;
        // ClosedBy records the opener, not whoever calls this method.
        shift.ClosedBy = shift.OpenedBy;
        shift.ActualCount = actualCount;
        shift.Notes = notes;
        await _db.SaveChangesAsync(ct);
        return Result<ShiftSummaryDto>.Ok(await SummarizeAsync(shift, ct));
    }

    public async Task<ShiftSummaryDto?> GetSummaryAsync(Guid shiftId, CancellationToken ct = default)
    {
        var shift = await _db.CashShifts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == shiftId, ct);
        return shift is null ? null : await SummarizeAsync(shift, ct);
    }

    private async Task<ShiftSummaryDto> SummarizeAsync(CashShift shift, CancellationToken ct)
    {
        var end = shift.ClosedAt ?? _clock.UtcNow;
        // A row stamped with the shift id or recorded by the opener inside the inclusive window
        // counts once, since each row is tested once.
        var txs = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.ShiftId == shift.Id
                || (t.RecordedBy == shift.OpenedBy && t.TransactionDate >= shift.OpenedAt && t.TransactionDate <= end))
            .Select(t => new { t.Direction, t.Amount.Amount })
            .ToListAsync(ct);

        var currency = shift.OpeningBalance.CurrencyCode;
        // Sums carry the opening balance's currency; with no matching transactions each is zero.
        var cashIn = new Money(txs.Where(t => t.Direction == CashDirection.In).Sum(t => t.Amount), currency);
        var cashOut = new Money(txs.Where(t => t.Direction == CashDirection.Out).Sum(t => t.Amount), currency);
        // Example: opening 500, in 1200, out 300 gives expected 1400; an actual count of 1350
        // gives variance -50. On an open shift ActualCount is still zero, so variance is minus
        // expected.
        var expected = shift.OpeningBalance + cashIn - cashOut;
        return new ShiftSummaryDto(shift.Id, shift.ShiftNumber, shift.OpeningBalance, cashIn, cashOut,
            expected, shift.ActualCount, shift.ActualCount - expected, shift.ClosedAt, shift.Notes);
    }
}
