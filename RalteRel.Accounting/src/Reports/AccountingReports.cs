/*
 * Builds a trial balance, an income statement and a balance sheet from the chart of accounts and
 * posted journal lines. Two private helpers load every account and group posted debits and credits
 * by account. One works cumulatively up to a date and adds opening balances; the other covers only
 * a date range. Both sign each balance so the account's normal side is positive. The trial balance
 * and balance sheet use the cumulative figures, the income statement uses the range figures, and
 * the balance sheet also calls the income statement for year-to-date net income.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting.Reports;

public sealed class AccountingReports : IAccountingReports
{
    /// <summary>
    /// All queries go through AsNoTracking, so report reads leave nothing in this context's change
    /// tracker.
    /// </summary>
    private readonly RalteRelDbContext _db;

    public AccountingReports(RalteRelDbContext db)
    {
        _db = db;
    }

    public async Task<TrialBalance> GetTrialBalanceAsync(DateOnly asOf, CancellationToken ct = default)
    {
        var (currency, accounts) = await ComputeBalancesAsync(asOf, ct);

        var rows = new List<TrialBalanceRow>();
        decimal totalDebit = 0m, totalCredit = 0m;

        foreach (var a in accounts.OrderBy(x => x.Code))
        {
            // Header accounts are skipped here, as in every report, so only leaf accounts produce
            // rows; zero balances are dropped because they add nothing to either total.
            if (a.IsHeader || a.Balance == 0) continue;

            decimal debit = 0m, credit = 0m;
            // Balances arrive positive on the normal side, so this moves them back to debit or
            // credit: an asset at 500 becomes debit 500, an asset at -20 becomes credit 20, and a
            // liability at -50 becomes debit 50.
            switch (a.AccountType)
            {
                case AccountType.Asset:
                case AccountType.Expense:
                    if (a.Balance > 0) debit = a.Balance;
                    else credit = -a.Balance;
                    break;
                // Liability, equity, revenue and any other type are handled as credit-normal.
                default:
                    if (a.Balance > 0) credit = a.Balance;
                    else debit = -a.Balance;
                    break;
            }

            rows.Add(new TrialBalanceRow(a.Code, a.NameAr, a.AccountType,
                new Money(debit, currency), new Money(credit, currency)));
            totalDebit += debit;
            totalCredit += credit;
        }

        // Totals within one hundredth count as balanced, which absorbs small gaps left by the
        // double-precision sums in the balance query.
        var balanced = Math.Abs(totalDebit - totalCredit) < 0.01m;
        return new TrialBalance(asOf, currency, rows,
            new Money(totalDebit, currency), new Money(totalCredit, currency), balanced);
    }

    public async Task<IncomeStatement> GetIncomeStatementAsync(DateRange range, CancellationToken ct = default)
    {
        // Only movement inside the range is used, with no opening balances, so revenue and expense
        // accounts show period activity alone.
        var (currency, accounts) = await ComputeMovementBalancesAsync(range, ct);

        // Revenue: accounts starting with 41
        var revenue = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Revenue && a.Code.StartsWith("41"))
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(a.Balance, currency)))
            .ToList();

        // Contra revenues: sales returns 42x and discounts 43x, debit-side, shown as positive amounts
        var contraRevenues = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Revenue &&
                        (a.Code.StartsWith("42") || a.Code.StartsWith("43")))
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(-a.Balance, currency)))
            .ToList();

        // Operating expenses: expense accounts other than 51x
        var expenses = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Expense && !a.Code.StartsWith("51"))
            .OrderBy(a => a.Code)
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(a.Balance, currency)))
            .ToList();

        // Cost of goods sold: 51x
        var cogs = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Expense && a.Code.StartsWith("51"))
            .Sum(a => a.Balance);

        // Example: revenue 1000, returns and discounts 100, cost of goods sold 400 and other
        // expenses 200 give net sales 900, gross profit 500 and net income 300. Revenue-type
        // accounts whose codes start with none of 41, 42 or 43 fall into no list and change no
        // total.
        var totalRev = revenue.Sum(r => r.Amount.Amount);
        var totalContraRevenues = contraRevenues.Sum(r => r.Amount.Amount);
        var netSales = totalRev - totalContraRevenues;
        var totalExpenses = expenses.Sum(e => e.Amount.Amount);
        var grossProfit = netSales - cogs;
        var netIncome = grossProfit - totalExpenses;

        return new IncomeStatement(range, currency,
            revenue, contraRevenues, new Money(netSales, currency),
            expenses, new Money(cogs, currency),
            new Money(grossProfit, currency), new Money(totalExpenses, currency),
            new Money(netIncome, currency));
    }

    public async Task<BalanceSheet> GetBalanceSheetAsync(DateOnly asOf, CancellationToken ct = default)
    {
        var (currency, accounts) = await ComputeBalancesAsync(asOf, ct);

        // Each group lists every non-header account of its type by code, zero balances included,
        // with amounts positive on the normal side.
        var assets = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Asset)
            .OrderBy(a => a.Code)
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(a.Balance, currency)))
            .ToList();

        var liabilities = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Liability)
            .OrderBy(a => a.Code)
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(a.Balance, currency)))
            .ToList();

        var equity = accounts
            .Where(a => !a.IsHeader && a.AccountType == AccountType.Equity)
            .OrderBy(a => a.Code)
            .Select(a => new IncomeLine(a.Code, a.NameAr, new Money(a.Balance, currency)))
            .ToList();

        // Current year net income goes into retained earnings
        var yearStart = new DateOnly(asOf.Year, 1, 1);
        // The year-to-date window runs from January 1 of the as-of year through the as-of date; a
        // zero result adds no line.
        var plResult = await GetIncomeStatementAsync(
            new DateRange(yearStart, asOf), ct);

        if (plResult.NetIncome.Amount != 0)
        {
            equity.Add(new IncomeLine("RE-current", "صافي الدخل الجاري",
                plResult.NetIncome));
        }

        var totalAssets = assets.Sum(a => a.Amount.Amount);
        var totalLiabilities = liabilities.Sum(a => a.Amount.Amount);
        var totalEquity = equity.Sum(a => a.Amount.Amount);
        var totalLE = totalLiabilities + totalEquity;

        // Balanced when total assets differ from liabilities plus equity by less than 0.01.
        return new BalanceSheet(asOf, currency,
            new BalanceSheetGroup("الأصول", assets, new Money(totalAssets, currency)),
            new BalanceSheetGroup("الخصوم", liabilities, new Money(totalLiabilities, currency)),
            new BalanceSheetGroup("حقوق الملكية", equity, new Money(totalEquity, currency)),
            new Money(totalLE, currency),
            Math.Abs(totalAssets - totalLE) < 0.01m);
    }

    /// <summary>
    /// Returns the cumulative balance of every account at the end of asOf, together with the report
    /// currency, which is taken from the first settings row or defaults to EGP.
    /// </summary>
    private async Task<(string currency, List<AccountWithBalance> accounts)> ComputeBalancesAsync(
        DateOnly asOf, CancellationToken ct)
    {
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";
        // TimeOnly.MaxValue sets the cutoff at the last tick of the day, so entries stamped at any
        // time on asOf are included.
        var asOfDt = asOf.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        // Every account is loaded, not just those with lines, so accounts without activity still
        // appear with their opening balance.
        var accounts = await _db.Accounts.AsNoTracking()
            .Select(a => new { a.Id, a.Code, a.NameAr, a.AccountType, a.IsHeader, Opening = a.OpeningBalance.Amount })
            .ToListAsync(ct);

        // Posted balances as-of date
        var sums = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.Status == JournalStatus.Posted
                     && l.JournalEntry.EntryDate <= asOfDt)
            .GroupBy(l => l.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => (double)x.Debit.Amount),
                Credit = g.Sum(x => (double)x.Credit.Amount)
            })
            .ToListAsync(ct);

        // Amounts are summed as double in the query and converted back to decimal after debit
        // minus credit is taken; accounts with no posted lines get no key here.
        var byId = sums.ToDictionary(s => s.AccountId, s => (decimal)(s.Debit - s.Credit));

        var result = accounts.Select(a =>
        {
            // An account with no key gets zero movement.
            var movement = byId.GetValueOrDefault(a.Id, 0m);
            decimal balance;
            // Debit-normal types add net debits to the opening balance; all others subtract them.
            // For example, a liability with opening 1000 and net credits of 300 has movement -300
            // and ends at 1300.
            if (a.AccountType is AccountType.Asset or AccountType.Expense)
                balance = a.Opening + movement;
            else
                balance = a.Opening - movement;

            return new AccountWithBalance(a.Id, a.Code, a.NameAr, a.AccountType, a.IsHeader, balance);
        }).ToList();

        return (currency, result);
    }

    /// <summary>
    /// Returns the net movement of every account over the range, inclusive at both ends, without
    /// opening balances.
    /// </summary>
    private async Task<(string currency, List<AccountWithBalance> accounts)> ComputeMovementBalancesAsync(
        DateRange range, CancellationToken ct)
    {
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";

        // The window runs from the first tick of the start day to the last tick of the end day, so
        // both boundary dates are fully counted.
        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        var accounts = await _db.Accounts.AsNoTracking()
            .Select(a => new { a.Id, a.Code, a.NameAr, a.AccountType, a.IsHeader })
            .ToListAsync(ct);

        var sums = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.Status == JournalStatus.Posted
                     && l.JournalEntry.EntryDate >= startDt
                     && l.JournalEntry.EntryDate <= endDt)
            .GroupBy(l => l.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => (double)x.Debit.Amount),
                Credit = g.Sum(x => (double)x.Credit.Amount)
            })
            .ToListAsync(ct);

        var byId = sums.ToDictionary(s => s.AccountId, s =>
            (decimal)(s.Debit - s.Credit));

        var result = accounts.Select(a =>
        {
            var movement = byId.GetValueOrDefault(a.Id, 0m);
            decimal balance;
            // Uses the same sign rule as the cumulative helper: revenue credits of 800 give
            // movement -800 and a balance of 800.
            if (a.AccountType is AccountType.Asset or AccountType.Expense)
                balance = movement;
            else
                balance = -movement;

            return new AccountWithBalance(a.Id, a.Code, a.NameAr, a.AccountType, a.IsHeader, balance);
        }).ToList();

        return (currency, result);
    }

    /// <summary>
    /// A positive Balance lies on the type's normal side, which is debit for assets and expenses
    /// and credit for every other type.
    /// </summary>
    private sealed record AccountWithBalance(
        Guid Id, string Code, string NameAr, AccountType AccountType,
        bool IsHeader, decimal Balance);
}
