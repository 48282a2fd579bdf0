/*
 * Reads the chart of accounts and posted journal lines through the EF Core context to report
 * balances, without writing anything back. GetFlatListAsync gives each active account its opening
 * balance plus posted debits minus credits, with the sign reversed for types other than Asset and
 * Expense. GetTreeAsync links that flat list by ParentId and rolls child balances up into parents.
 * GetLedgerAsync seeds a running balance from GetBalanceAsync for the day before its range, then
 * applies each posted line in the range.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;

namespace RalteRel.Accounting;

public sealed class AccountService : IAccountService
{
    private readonly RalteRelDbContext _db;

    public AccountService(RalteRelDbContext db)
    {
        _db = db;
    }

    public async Task<List<AccountTreeNode>> GetFlatListAsync(CancellationToken ct = default)
    {
        var accounts = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .Select(a => new AccountTreeNode
            {
                Id = a.Id,
                Code = a.Code,
                NameAr = a.NameAr,
                AccountType = a.AccountType,
                IsHeader = a.IsHeader,
                IsControlAccount = a.IsControlAccount,
                IsSystem = a.IsSystem,
                Level = a.Level,
                ParentId = a.ParentId,
                CurrentBalance = a.OpeningBalance
            })
            .ToListAsync(ct);

        // These totals cover every posted entry regardless of date; an account with no posted
        // lines gets no row here.
        var balances = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.Status == RalteRel.Shared.Enums.JournalStatus.Posted)
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, Debit = g.Sum(x => (double)x.Debit.Amount), Credit = g.Sum(x => (double)x.Credit.Amount) })
            .ToListAsync(ct);

        var map = balances.ToDictionary(x => x.AccountId, x => (decimal)(x.Debit - x.Credit));
        foreach (var a in accounts)
        {
            // GetValueOrDefault yields 0 for accounts missing from the map, so they keep their
            // opening balance.
            var delta = map.GetValueOrDefault(a.Id);
            // Example: opening 100, posted debits 50 and credits 20 give delta 30, so an Asset
            // shows 130 while a Liability shows 70.
            var net = a.AccountType == Shared.Enums.AccountType.Asset || a.AccountType == Shared.Enums.AccountType.Expense
                ? a.CurrentBalance.Amount + delta
                : a.CurrentBalance.Amount - delta;
            a.CurrentBalance = new Money(net, a.CurrentBalance.CurrencyCode);
        }

        return accounts;
    }

    public async Task<List<AccountTreeNode>> GetTreeAsync(CancellationToken ct = default)
    {
        var flat = await GetFlatListAsync(ct);
        var byId = flat.ToDictionary(n => n.Id);
        var roots = new List<AccountTreeNode>();
        foreach (var node in flat)
        {
            // A child whose parent is inactive or missing from the flat list is treated as a root.
            if (node.ParentId is { } pid && byId.TryGetValue(pid, out var parent))
                parent.Children.Add(node);
            else
                roots.Add(node);
        }

        // This must run after all links are built, since parent balances are recomputed from their
        // children.
        foreach (var r in roots)
            RollUpBalance(r);

        return roots;
    }

    public async Task<Account?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        return await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == code, ct);
    }

    public async Task<Account?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    public async Task<Money> GetBalanceAsync(Guid accountId, DateOnly asOf, CancellationToken ct = default)
    {
        var account = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct);
        // An unknown id yields zero in EGP instead of failing.
        if (account is null)
            return Money.Zero("EGP");

        // Using TimeOnly.MaxValue makes the cutoff the last moment of asOf, so entries dated
        // during that day are included.
        var asOfDt = asOf.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        // Grouping on a constant folds all matching lines into one row; with no lines
        // FirstOrDefaultAsync returns null, which becomes a zero delta below.
        var sums = await _db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == accountId && l.JournalEntry.Status == RalteRel.Shared.Enums.JournalStatus.Posted && l.JournalEntry.EntryDate <= asOfDt)
            .GroupBy(_ => 1)
            .Select(g => new { Debit = g.Sum(l => (double)l.Debit.Amount), Credit = g.Sum(l => (double)l.Credit.Amount) })
            .FirstOrDefaultAsync(ct);

        var delta = sums is null ? 0m : (decimal)(sums.Debit - sums.Credit);
        var net = account.AccountType == Shared.Enums.AccountType.Asset || account.AccountType == Shared.Enums.AccountType.Expense
            ? account.OpeningBalance.Amount + delta
            : account.OpeningBalance.Amount - delta;
        return new Money(net, account.CurrencyCode);
    }

    public async Task<List<AccountLedgerLine>> GetLedgerAsync(Guid accountId, DateRange range, CancellationToken ct = default)
    {
        var account = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null)
            return new List<AccountLedgerLine>();

        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var rows = await _db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == accountId && l.JournalEntry.Status == RalteRel.Shared.Enums.JournalStatus.Posted && l.JournalEntry.EntryDate >= startDt && l.JournalEntry.EntryDate <= endDt)
            .OrderBy(l => l.JournalEntry.EntryDate)
            .Select(l => new { l.JournalEntry.EntryDate, l.JournalEntry.EntryNumber, Desc = l.Description ?? l.JournalEntry.Description, l.JournalEntry.Reference, l.Debit.Amount, Credit = l.Credit.Amount })
            .ToListAsync(ct);

        // The opening balance is taken as of the day before Start, so lines dated on Start are
        // counted once, in the loop.
        var openingDate = range.Start.AddDays(-1);
        var balance = (await GetBalanceAsync(accountId, openingDate, ct)).Amount;
        var lines = new List<AccountLedgerLine>(rows.Count);
        foreach (var r in rows)
        {
            // Example: an Asset opening at 500 with a line of debit 200, credit 0 moves to 700; an
            // Income account would move from 500 to 300.
            var delta = account.AccountType == Shared.Enums.AccountType.Asset || account.AccountType == Shared.Enums.AccountType.Expense
                ? r.Amount - r.Credit
                : r.Credit - r.Amount;
            balance += delta;
            lines.Add(new AccountLedgerLine(r.EntryDate, r.EntryNumber, r.Desc, r.Reference, new Money(r.Amount, account.CurrencyCode), new Money(r.Credit, account.CurrencyCode), new Money(balance, account.CurrencyCode)));
        }

        return lines;
    }

    internal static decimal RollUpBalance(AccountTreeNode n)
    {
        // A leaf keeps its own balance; a node with children has its balance replaced by the sum
        // of its children, dropping its own opening figure, e.g. children 30 and 70 give 100.
        if (n.Children.Count == 0)
            return n.CurrentBalance.Amount;

        decimal sum = 0m;
        foreach (var c in n.Children)
            sum += RollUpBalance(c);
        n.CurrentBalance = new Money(sum, n.CurrentBalance.CurrencyCode);
        return sum;
    }
}
