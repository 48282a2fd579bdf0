/*
 * Creates, reverses and lists ledger journal entries through one EF Core context. StagePostAsync
 * validates a draft, checks or creates the fiscal period for the entry's month, gives it the next
 * yearly number and adds it to the context without saving. PostAsync wraps that with a save.
 * ReverseAsync adds a mirrored counter-entry and flags the original in the same save. Period and
 * number lookups also read entities tracked but not yet saved, so several staged entries before
 * one save get distinct numbers and share one new period.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting;

/// <summary>The single entry point for creating a ledger entry. Enforces
/// balanced journals and keeps reversals as new counter-entries.
/// StagePostAsync adds the entry without saving, so callers can stage
/// related changes and persist them in the same save.</summary>
public sealed class JournalingService : IJournalingService
{
    /// <summary>Tolerance for the debit/credit balance test — far below any
    /// real rounding difference, above floating point noise.</summary>
    private const decimal BalanceTolerance = 0.005m;

    /// <summary>
    /// Shared with callers' unit of work: staged entries and auto-created periods stay in its
    /// change tracker until some SaveChangesAsync runs.
    /// </summary>
    private readonly RalteRelDbContext db;
    private readonly IClock clock;
    private readonly ICurrentUser currentUser;
    private readonly ILogger<JournalingService> logger;

    public JournalingService(RalteRelDbContext db, IClock clock, ICurrentUser currentUser, ILogger<JournalingService> logger)
    {
        this.db = db;
        this.clock = clock;
        this.currentUser = currentUser;
        this.logger = logger;
    }

    public async Task<Result<JournalEntry>> StagePostAsync(JournalEntryDraft draft, CancellationToken ct = default)
    {
        // Validation runs before the period and number steps, so a rejected draft adds nothing to
        // the context.
        var validation = ValidateDraft(draft);
        if (!validation.Success)
        {
            return Result<JournalEntry>.Fail(validation.Errors);
        }

        // The period check uses draft.EntryDate as given, before the UTC conversion below. It may
        // add a new open FiscalPeriod to the context as a side effect.
        var periodStatus = await EnsurePeriodOpenAsync(draft.EntryDate, ct);
        if (!periodStatus.Success)
        {
            return Result<JournalEntry>.Fail(periodStatus.Errors);
        }

        // Counts saved and staged numbers for the year. For example, 41 saved and one staged
        // JE-2024- entries give JE-2024-000043.
        var entryNumber = await NextEntryNumberAsync(draft.EntryDate.Year, ct);
        var entry = new JournalEntry
        {
            EntryNumber = entryNumber,
            EntryDate = draft.EntryDate.ToUniversalTime(),
            Description = draft.Description.Trim(),
            Reference = draft.Reference,
            SourceModule = draft.SourceModule,
            SourceDocumentId = draft.SourceDocumentId,
            Status = JournalStatus.Posted,
            PostedAt = clock.UtcNow,
            PostedBy = currentUser.UserId,
        };

        // A line DisplayOrder of 0 means unset and is replaced by the line's position. Orders 0,
        // 0, 5 become 0, 1, 5.
        var order = 0;
        foreach (var line in draft.Lines)
        {
            entry.Lines.Add(new Core.Entities.Accounting.JournalLine
            {
                AccountId = line.AccountId,
                Debit = line.Debit,
                Credit = line.Credit,
                Description = line.Description,
                DisplayOrder = line.DisplayOrder == 0 ? order : line.DisplayOrder,
            });
            order++;
        }

        // Only tracked as Added here; nothing reaches the database until a save.
        db.JournalEntries.Add(entry);
        return Result<JournalEntry>.Ok(entry);
    }

    public async Task<Result<Guid>> PostAsync(JournalEntryDraft draft, CancellationToken ct = default)
    {
        var staged = await StagePostAsync(draft, ct);
        if (!staged.Success)
        {
            return Result<Guid>.Fail(staged.Errors);
        }

        // Persists everything tracked, including the new entry, any auto-created period and
        // whatever else the caller staged.
        await db.SaveChangesAsync(ct);
        // The logged total is the sum of debits, which matches credits within BalanceTolerance.
        logger.LogInformation("Posted journal {Number} ({Source}, {Total:N2}, {Lines} lines).",
            staged.Value!.EntryNumber, draft.SourceModule, TotalAmount(draft), draft.Lines.Count);

        return Result<Guid>.Ok(staged.Value!.Id);
    }

    public async Task<Result> ReverseAsync(Guid entryId, string reason, CancellationToken ct = default)
    {
        // Lines are included so they can be mirrored. The entity is tracked so the Reversed flag
        // set below is saved.
        var entry = await db.JournalEntries.Include(e => e.Lines)
            .FirstOrDefaultAsync(e => e.Id == entryId, ct);
        if (entry is null)
        {
            return Result.Fail("القيد غير موجود.");
        }

        // Only posted entries that have not already been reversed can be reversed.
        if (entry.Status != JournalStatus.Posted)
        {
            return Result.Fail("لا يمكن عكس قيد غير مرحّل.");
        }

        if (entry.Reversed)
        {
            return Result.Fail("هذا القيد سبق عكسه.");
        }

        // The reversal is dated now, so the current month's period must be open, not the original
        // entry's period.
        var periodStatus = await EnsurePeriodOpenAsync(clock.UtcNow, ct);
        if (!periodStatus.Success)
        {
            return Result.Fail(periodStatus.Errors);
        }

        // Reference carries the original entry number to link the pair.
        var reversal = new JournalEntry
        {
            EntryNumber = await NextEntryNumberAsync(clock.UtcNow.Year, ct),
            EntryDate = clock.UtcNow,
            Description = $"عكس قيد {entry.EntryNumber} — {reason}",
            Reference = entry.EntryNumber,
            SourceModule = entry.SourceModule,
            SourceDocumentId = entry.SourceDocumentId,
            Status = JournalStatus.Posted,
            PostedAt = clock.UtcNow,
            PostedBy = currentUser.UserId,
        };

        // Lines keep their DisplayOrder, so the reversal lists in the same order as the original.
        foreach (var line in entry.Lines.OrderBy(l => l.DisplayOrder))
        {
            reversal.Lines.Add(new Core.Entities.Accounting.JournalLine
            {
                AccountId = line.AccountId,
                // Swapped sides — the reversal is a true mirror.
                Debit = line.Credit,
                Credit = line.Debit,
                Description = line.Description,
                DisplayOrder = line.DisplayOrder,
            });
        }

        // Adding the reversal and flagging the original go into the single save below, so both are
        // written together.
        db.JournalEntries.Add(reversal);
        entry.Reversed = true;
        entry.ReversalEntryId = reversal.Id;

        await db.SaveChangesAsync(ct);
        logger.LogInformation("Reversed journal {Original} → {Reversal} by {User}: {Reason}",
            entry.EntryNumber, reversal.EntryNumber, currentUser.Username, reason);

        return Result.Ok();
    }

    /// <summary>
    /// Read-only load with each line's account, for display.
    /// </summary>
    public Task<JournalEntry?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        db.JournalEntries.AsNoTracking().Include(e => e.Lines).ThenInclude(l => l.Account)
            .FirstOrDefaultAsync(e => e.Id == id, ct);

    public async Task<List<JournalEntryRow>> GetRegisterAsync(DateRange range, CancellationToken ct = default)
    {
        // The DateOnly range is inclusive: from 00:00 of Start to the last tick of End, both as
        // UTC.
        var start = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var end = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        // Newest first. Total sums debit amounts, which for a balanced entry is the entry's value.
        // It is computed as double in the query and turned back into decimal below. Currency falls
        // back to EGP when an entry has no lines.
        var rows = await db.JournalEntries.AsNoTracking()
            .Where(e => e.EntryDate >= start && e.EntryDate <= end)
            .OrderByDescending(e => e.EntryDate)
            .Select(e => new
            {
                e.Id,
                e.EntryNumber,
                e.EntryDate,
                e.Description,
                e.Reference,
                e.SourceModule,
                e.Status,
                e.Reversed,
                Total = e.Lines.Sum(l => (double)l.Debit.Amount),
                Currency = e.Lines.Select(l => l.Debit.CurrencyCode).FirstOrDefault() ?? "EGP",
                LineCount = e.Lines.Count,
            })
            .ToListAsync(ct);

        // The anonymous projection is materialized first, then mapped to rows in memory.
        return rows.Select(r => new JournalEntryRow(r.Id, r.EntryNumber, r.EntryDate, r.Description,
            r.Reference, r.SourceModule, r.Status, new Money((decimal)r.Total, r.Currency),
            r.LineCount, r.Reversed)).ToList();
    }

    /// <summary>
    /// Checks run in order and return only the first failure found.
    /// </summary>
    private static Result ValidateDraft(JournalEntryDraft draft)
    {
        if (draft.Lines.Count < 2)
        {
            return Result.Fail("القيد يجب أن يحتوي على سطرين على الأقل.");
        }

        var totalDebit = 0m;
        var totalCredit = 0m;
        string? currency = null;

        foreach (var line in draft.Lines)
        {
            // Each line must carry a positive amount on exactly one side: negatives, two-sided
            // lines and zero lines are rejected.
            if (line.Debit.Amount < 0 || line.Credit.Amount < 0)
            {
                return Result.Fail("لا يمكن أن تكون قيمة المدين أو الدائن سالبة.");
            }

            if (line.Debit.Amount > 0 && line.Credit.Amount > 0)
            {
                return Result.Fail("لا يمكن أن يكون السطر مديناً ودائناً في نفس الوقت.");
            }

            if (line.Debit.Amount == 0 && line.Credit.Amount == 0)
            {
                return Result.Fail("سطر بقيمة صفر — احذفه.");
            }

            totalDebit += line.Debit.Amount;
            totalCredit += line.Credit.Amount;

            // Currency comes from the side that holds the amount, and the first line fixes it for
            // the whole draft. For example, an EGP line followed by a USD line fails.
            var lineCurrency = line.Debit.Amount > 0 ? line.Debit.CurrencyCode : line.Credit.CurrencyCode;
            currency ??= lineCurrency;
            if (lineCurrency != currency)
            {
                return Result.Fail("لا يمكن الجمع بين عملات مختلفة في قيد واحد.");
            }
        }

        // For example, debit 100.00 against credit 100.004 passes, while 100.01 fails.
        if (Math.Abs(totalDebit - totalCredit) > BalanceTolerance)
        {
            return Result.Fail($"القيد غير متوازن: مدين {totalDebit:N2} ≠ دائن {totalCredit:N2}.");
        }

        return Result.Ok();
    }

    /// <summary>
    /// Used only for logging after a successful post.
    /// </summary>
    private static decimal TotalAmount(JournalEntryDraft d) => d.Lines.Sum(l => l.Debit.Amount);

    private async Task<Result> EnsurePeriodOpenAsync(DateTime entryDate, CancellationToken ct)
    {
        // Periods are keyed by calendar year and month of the given date.
        var year = entryDate.Year;
        var month = entryDate.Month;

        // A period staged by an earlier entry of the same unit of work is not in the database yet.
        var period = db.FiscalPeriods.Local.FirstOrDefault(p => p.Year == year && p.Month == month)
            ?? await db.FiscalPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
        // A month with no period yet is created as Open and accepted. It is saved with the next
        // SaveChangesAsync, and later calls find it in Local.
        if (period is null)
        {
            // Auto-create an open period the first time it is used.
            period = new FiscalPeriod
            {
                Year = year,
                Month = month,
                StartDate = new DateOnly(year, month, 1),
                EndDate = new DateOnly(year, month, DateTime.DaysInMonth(year, month)),
                Status = FiscalPeriodStatus.Open,
            };
            db.FiscalPeriods.Add(period);
            return Result.Ok();
        }

        // Any status other than Open blocks posting into that month.
        return period.Status == FiscalPeriodStatus.Open
            ? Result.Ok()
            : Result.Fail($"الفترة {month:D2}/{year} مغلقة — لا يمكن الترحيل.");
    }

    private async Task<string> NextEntryNumberAsync(int year, CancellationToken ct)
    {
        // Numbering restarts each year. IgnoreQueryFilters makes rows hidden by global filters
        // still count toward the sequence.
        var prefix = $"JE-{year}-";
        // Entries staged but not saved yet hold numbers too.
        var count = await db.JournalEntries.IgnoreQueryFilters()
            .CountAsync(e => e.EntryNumber.StartsWith(prefix), ct)
            + db.JournalEntries.Local.Count(e => e.EntryNumber.StartsWith(prefix) && db.Entry(e).State == EntityState.Added);
        // Count plus one, zero-padded to six digits: a count of 41 gives JE-2024-000042. Local
        // adds only Added entities, so saved rows are not counted twice.
        return $"{prefix}{(count + 1):D6}";
    }
}
