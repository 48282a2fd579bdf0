/*
 * Builds an expenses-by-category report for a date range. It takes the currency from the first
 * settings row, or "EGP" if there is none. It then groups the expenses in the range by category
 * name, with a count and a total for each, and turns each group into a row showing its share of
 * the grand total.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;

namespace RalteRel.Reports.Treasury;

/// <summary>
/// Treasury report executor.
/// </summary>
public sealed class TreasuryReports : ITreasuryReports
{
    private readonly RalteRelDbContext _db;

    public TreasuryReports(RalteRelDbContext db) { _db = db; }

    public async Task<ExpensesByCategoryReport> GetExpensesByCategoryAsync(DateRange range, CancellationToken ct = default)
    {
        var currency = (await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct))?.CurrencyCode ?? "EGP";
        // Both ends of the range are inclusive: from midnight UTC on the start day to the last
        // tick of the end day.
        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        var rows = await _db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= startDt && e.ExpenseDate <= endDt)
            .GroupBy(e => e.CategoryName)
            .Select(g => new { Category = g.Key, Count = g.Count(), Total = g.Sum(x => (double?)x.Amount.Amount) ?? 0d })
            .OrderByDescending(x => x.Total)
            .ToListAsync(ct);

        var grand = (decimal)rows.Sum(r => r.Total);
        var list = rows.Select(r =>
        {
            var amount = (decimal)r.Total;
            // The share is rounded to one decimal, so 250 of 1000 gives 25.0. A zero grand total
            // gives every row 0 instead of dividing by zero.
            var pct = grand > 0 ? Math.Round(amount / grand * 100m, 1) : 0m;
            return new ExpenseByCategoryRow(r.Category, r.Count, new Money(amount, currency), pct);
        }).ToList();

        return new ExpensesByCategoryReport(range, currency, list, new Money(grand, currency));
    }
}
