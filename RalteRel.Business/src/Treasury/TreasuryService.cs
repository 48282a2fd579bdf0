/*
 * Keeps a cash-desk ledger in CashTransactions and answers balance questions from it. Balances are
 * computed each time as the total of In rows minus the total of Out rows. The daily view adds an
 * opening balance built from rows dated before that day. Each write method validates its input,
 * and outflows are refused when they exceed the current balance. The row itself is added by
 * StageRecord, stamped with the clock's UTC time and the current user and linked to that user's
 * open shift, and then saved. StageRecord is public and only adds the row to the context, so any
 * outside caller has to save it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Treasury;

/// <summary>
/// Cash-Desk balance &amp; transaction queries, plus manual cash entries with audited
/// stamping.
///
/// The balance is point-in-time-to-date: SUM(IN) − SUM(OUT) over every stamped row.
/// </summary>
public sealed class TreasuryService : ITreasuryService
{
    /// <summary>
    /// Scoped data context shared by every query here and by the rows StageRecord adds, which stay
    /// pending until someone calls SaveChangesAsync on it.
    /// </summary>
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<TreasuryService> _logger;

    public TreasuryService(
        RalteRelDbContext db,
        IClock clock,
        ICurrentUser currentUser,
        ILogger<TreasuryService> logger)
    {
        _db = db;
        _clock = clock;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Both sums run in the database with amounts cast to double?, so an empty set gives null and
    /// the ?? turns it into 0. For example, In rows of 500 and 200 and one Out row of 300 give a
    /// balance of 400.
    /// </summary>
    public async Task<Money> GetCurrentBalanceAsync(string currency, CancellationToken ct = default)
    {
        // Two SUMs in SQL — no row materialisation. SUM returns NULL on empty
        // sets, so guard.
        var totalIn = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.Direction == CashDirection.In)
            .SumAsync(t => (double?)t.Amount.Amount, ct) ?? 0;

        var totalOut = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.Direction == CashDirection.Out)
            .SumAsync(t => (double?)t.Amount.Amount, ct) ?? 0;

        // The double difference is converted back to decimal and labelled with the given currency
        // code; the queries above do not filter rows by currency.
        return new Money((decimal)(totalIn - totalOut), currency);
    }

    public async Task<DailySummary> GetDayAsync(DateOnly date, string currency, CancellationToken ct = default)
    {
        // The day runs from 00:00 to TimeOnly.MaxValue (23:59:59.9999999) UTC, and both bounds are
        // inclusive in the row query below.
        var dayStart = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var dayEnd = date.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        // Opening: sum of every transaction strictly before this day's start.
        var openingIn = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.Direction == CashDirection.In && t.TransactionDate < dayStart)
            .SumAsync(t => (double?)t.Amount.Amount, ct) ?? 0;
        // Uses the same strict before-start filter as openingIn, so a row stamped exactly at
        // midnight belongs to this day's totals and not to the opening balance.
        var openingOut = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.Direction == CashDirection.Out && t.TransactionDate < dayStart)
            .SumAsync(t => (double?)t.Amount.Amount, ct) ?? 0;
        var opening = new Money((decimal)(openingIn - openingOut), currency);

        // Today's rows — small enough to materialise (a single day, single shop).
        var dayRows = await _db.CashTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= dayStart && t.TransactionDate <= dayEnd)
            .OrderBy(t => t.TransactionDate)
            .ToListAsync(ct);

        // Local helper that filters the already loaded dayRows in memory, so each source bucket
        // costs no extra query.
        Money SumFor(CashSource src, CashDirection dir) =>
            new(dayRows.Where(t => t.Source == src && t.Direction == dir).Sum(t => t.Amount.Amount), currency);

        var totalIn = new Money(dayRows.Where(t => t.Direction == CashDirection.In).Sum(t => t.Amount.Amount), currency);
        var totalOut = new Money(dayRows.Where(t => t.Direction == CashDirection.Out).Sum(t => t.Amount.Amount), currency);
        // Closing is opening plus the day's inflow minus its outflow; for example, an opening of
        // 400 with 150 in and 50 out closes at 500.
        var closing = new Money(opening.Amount + totalIn.Amount - totalOut.Amount, currency);

        // Walks every CashSource value and keeps only the sources that moved money that day in
        // either direction, so unused sources produce no empty buckets.
        var sources = Enum.GetValues<CashSource>()
            .Select(src => new SourceBucket(src, SumFor(src, CashDirection.In), SumFor(src, CashDirection.Out)))
            .Where(b => b.TotalIn.Amount > 0 || b.TotalOut.Amount > 0)
            .ToList();

        var rows = dayRows.Select(t => new TreasuryTransactionRow(
            t.Id, t.TransactionDate, t.Direction, t.Source, t.Amount,
            t.ReferenceType, t.ReferenceId, t.Notes, t.RecordedBy)).ToList();

        return new DailySummary(date, opening, totalIn, totalOut, closing, sources, rows);
    }

    /// <summary>
    /// Lists one day's rows in time order, with the same inclusive day bounds as GetDayAsync.
    /// </summary>
    public async Task<IReadOnlyList<TreasuryTransactionRow>> SearchAsync(TreasuryQuery query, CancellationToken ct = default)
    {
        var dayStart = query.Date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var dayEnd = query.Date.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        var q = _db.CashTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= dayStart && t.TransactionDate <= dayEnd);

        // A null Direction or Source means that filter is not applied, and filters that are set
        // combine with AND.
        if (query.Direction is { } d) q = q.Where(t => t.Direction == d);
        if (query.Source is { } s) q = q.Where(t => t.Source == s);

        return await q.OrderBy(t => t.TransactionDate)
            .Select(t => new TreasuryTransactionRow(
                t.Id, t.TransactionDate, t.Direction, t.Source, t.Amount,
                t.ReferenceType, t.ReferenceId, t.Notes, t.RecordedBy))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Non-positive amounts are rejected before anything is staged. The note is the source alone
    /// when notes are blank, and otherwise source, a dash and the notes.
    /// </summary>
    public async Task<Result<Guid>> RecordManualInAsync(Money amount, string source, string notes, CancellationToken ct = default)
    {
        if (amount.Amount <= 0)
            return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");

        // The open-shift lookup is awaited while the arguments are evaluated, so its query
        // finishes before StageRecord adds the row.
        var tx = StageRecord(CashDirection.In, CashSource.Manual, amount, "Manual", null,
            await GetOpenShiftIdAsync(ct), string.IsNullOrWhiteSpace(notes) ? source : source + " — " + notes);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Manual cash IN of {Amount} by {User} ({Source}).", amount, _currentUser.Username, source);
        return Result<Guid>.Ok(tx.Id);
    }

    public async Task<Result<Guid>> RecordManualOutAsync(Money amount, string source, string notes, CancellationToken ct = default)
    {
        if (amount.Amount <= 0)
            return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");

        // Hard stop on negative drawer.
        var balance = await GetCurrentBalanceAsync(amount.CurrencyCode, ct);
        // An amount equal to the balance is allowed; with a balance of 100, an amount of 100
        // passes and 100.01 fails.
        if (balance.Amount < amount.Amount)
            return Result<Guid>.Fail($"الرصيد الحالي ({balance.Amount:N2}) أقل من المبلغ المطلوب.");

        var tx = StageRecord(CashDirection.Out, CashSource.Manual, amount, "Manual", null,
            await GetOpenShiftIdAsync(ct), string.IsNullOrWhiteSpace(notes) ? source : source + " — " + notes);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Manual cash OUT of {Amount} by {User} ({Source}).", amount, _currentUser.Username, source);
        return Result<Guid>.Ok(tx.Id);
    }

    public async Task<Result<Guid>> TransferToBankAsync(Money amount, string bankName, string referenceNo, CancellationToken ct = default)
    {
        if (amount.Amount <= 0)
            return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");
        if (string.IsNullOrWhiteSpace(bankName))
            return Result<Guid>.Fail("اسم البنك مطلوب.");

        var balance = await GetCurrentBalanceAsync(amount.CurrencyCode, ct);
        if (balance.Amount < amount.Amount)
            return Result<Guid>.Fail($"الرصيد الحالي ({balance.Amount:N2}) أقل من المبلغ المطلوب.");

        // The reference number is added to the label only when one is given.
        var label = string.IsNullOrWhiteSpace(referenceNo)
            ? "تحويل لـ " + bankName
            : $"تحويل لـ {bankName} — مرجع {referenceNo}";

        // BankTransfer source so reporting can attribute these outflows separately from
        // generic manual entries.
        var tx = StageRecord(CashDirection.Out, CashSource.BankTransfer, amount, "BankTransfer", null,
            await GetOpenShiftIdAsync(ct), label);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Cash → bank transfer of {Amount} to {Bank} (ref {Ref}).",
            amount, bankName, referenceNo);
        return Result<Guid>.Ok(tx.Id);
    }

    /// <summary>
    /// Stage a CashTransaction without saving. The caller batches it into its own
    /// SaveChangesAsync so the stamp commits with its transaction.
    /// </summary>
    public CashTransaction StageRecord(
        CashDirection direction, CashSource source, Money amount,
        string? referenceType, Guid? referenceId, Guid? shiftId, string? notes)
    {
        // The stored amount is always non-negative because of Math.Abs, and the Direction field
        // alone decides whether the row adds to or subtracts from the balance.
        var tx = new CashTransaction
        {
            TransactionDate = _clock.UtcNow,
            Amount = new Money(Math.Abs(amount.Amount), amount.CurrencyCode),
            Direction = direction,
            Source = source,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            ShiftId = shiftId,
            Notes = notes,
            RecordedBy = _currentUser.UserId
        };
        // Add only tracks the row; its Id is read from tx after the caller saves.
        _db.CashTransactions.Add(tx);
        return tx;
    }

    private async Task<Guid?> GetOpenShiftIdAsync(CancellationToken ct)
    {
        // With no signed-in user id, no shift can be matched, so the row is recorded without a
        // shift.
        if (_currentUser.UserId is not { } uid) return null;
        // If the user has several shifts with no ClosedAt, the one opened most recently is used;
        // null is returned when none is open.
        return await _db.CashShifts.AsNoTracking()
            .Where(s => s.OpenedBy == uid && s.ClosedAt == null)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(ct);
    }
}
