/*
 * Builds party reports from the database: a ranking of customers by confirmed sales within a date
 * range, and aging reports for active customers and suppliers with a positive current balance.
 * Each report takes its currency code from the first settings row, falling back to EGP, and labels
 * every amount with it. Both aging reports sort each party into the shared AgingBuckets table
 * through BucketFor, then total the rows per bracket.
 */
using RalteRel.Core;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace RalteRel.Reports.Parties;

public sealed class PartyReports(RalteRelDbContext db) : IPartyReports
{
    public async Task<List<TopCustomerRow>> GetTopCustomersAsync(DateRange range, int top, CancellationToken ct = default)
    {
        // Setting the end to TimeOnly.MaxValue counts the whole last day, so a range ending on a
        // date includes invoices at any time on that date.
        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";

        // The customer code and name are part of the grouping key so they come back with each
        // group. The sum is taken as a nullable double and defaults to 0, then cast back to
        // decimal in memory.
        var rows = await db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed && i.CustomerId != null
                && i.InvoiceDate >= startDt && i.InvoiceDate <= endDt)
            .GroupBy(i => new { i.CustomerId, Code = i.Customer!.Code, NameAr = i.Customer!.NameAr })
            .Select(g => new
            {
                g.Key.Code,
                g.Key.NameAr,
                Count = g.Count(),
                Total = g.Sum(x => (double?)x.Total.Amount) ?? 0,
                Last = g.Max(x => x.InvoiceDate)
            })
            .OrderByDescending(x => x.Total)
            .Take(top)
            .ToListAsync(ct);

        // Ranks are 1-based positions after the descending sort, so the largest total gets rank 1.
        // Customers with equal totals keep whatever order the database returned.
        return rows.Select((r, idx) => new TopCustomerRow(
            idx + 1, r.Code, r.NameAr, r.Count,
            new Money((decimal)r.Total, currency), r.Last)).ToList();
    }

    public async Task<AgingReport> GetCustomerAgingAsync(CancellationToken ct = default)
    {
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";
        var today = DateTime.UtcNow;

        // The subquery finds each customer's latest confirmed sale invoice date, or null when the
        // customer has none.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.CurrentBalance.Amount > 0)
            .Select(c => new
            {
                c.Code,
                c.NameAr,
                Balance = c.CurrentBalance.Amount,
                LastInvoice = db.SaleInvoices
                    .Where(i => i.CustomerId == c.Id && i.Status == InvoiceStatus.Confirmed)
                    .Max(i => (DateTime?)i.InvoiceDate)
            })
            .ToListAsync(ct);

        var rows = customers.Select(c =>
        {
            // Days are truncated toward zero, so 30.9 days since the last invoice counts as 30 and
            // stays in the first bracket. A customer with no invoice gets 0 days and also lands
            // there.
            var days = c.LastInvoice.HasValue ? (int)(today - c.LastInvoice.Value).TotalDays : 0;
            var bucket = BucketFor(days);
            return new AgingRow(c.Code, c.NameAr,
                new Money(c.Balance, currency), c.LastInvoice, bucket);
        }).ToList();

        // Every row carries one of the AgingBuckets labels, so these bracket totals add up to the
        // grand total computed next.
        var resultBuckets = AgingBuckets.Select(b => new AgingBucket(
            b.Label,
            new Money(rows.Where(r => r.Bucket == b.Label).Sum(r => r.CurrentBalance.Amount), currency),
            rows.Count(r => r.Bucket == b.Label))).ToList();

        var total = new Money(rows.Sum(r => r.CurrentBalance.Amount), currency);
        return new AgingReport(currency, rows, resultBuckets, total);
    }

    public async Task<AgingReport> GetSupplierAgingAsync(CancellationToken ct = default)
    {
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";
        var today = DateTime.UtcNow;

        // Unlike the customer version, the latest date here is taken over purchase invoices of any
        // status.
        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive && s.CurrentBalance.Amount > 0)
            .Select(s => new
            {
                s.Code,
                s.NameAr,
                Balance = s.CurrentBalance.Amount,
                LastInvoice = db.PurchaseInvoices
                    .Where(i => i.SupplierId == s.Id)
                    .Max(i => (DateTime?)i.InvoiceDate)
            })
            .ToListAsync(ct);

        var rows = suppliers.Select(s =>
        {
            var days = s.LastInvoice.HasValue ? (int)(today - s.LastInvoice.Value).TotalDays : 0;
            var bucket = BucketFor(days);
            return new AgingRow(s.Code, s.NameAr,
                new Money(s.Balance, currency), s.LastInvoice, bucket);
        }).ToList();

        var resultBuckets = AgingBuckets.Select(b => new AgingBucket(
            b.Label,
            new Money(rows.Where(r => r.Bucket == b.Label).Sum(r => r.CurrentBalance.Amount), currency),
            rows.Count(r => r.Bucket == b.Label))).ToList();

        var total = new Money(rows.Sum(r => r.CurrentBalance.Amount), currency);
        return new AgingReport(currency, rows, resultBuckets, total);
    }

    /// <summary>
    /// Each Min is the exclusive lower bound read by BucketFor. The labels also act as keys that
    /// match rows to bracket totals, so they must stay distinct.
    /// </summary>
    private static readonly (int Min, string Label)[] AgingBuckets =
    {
        (0, "حالي (0-30 يوم)"),
        (30, "31-60 يوم"),
        (60, "61-90 يوم"),
        (90, "أكثر من 90 يوم")
    };

    private static string BucketFor(int days)
    {
        // Scans from the highest threshold down, so the first bracket whose Min the days exceed
        // wins. For example, 45 days passes 90 and 60, then exceeds Min 30, the second bracket;
        // exactly 30 days stays in the first, as its label says.
        // The thresholds must stay in ascending order for this to work.
        for (var i = AgingBuckets.Length - 1; i >= 0; i--)
            if (days > AgingBuckets[i].Min)
                return AgingBuckets[i].Label;
        // Reached when days is zero or negative, such as an invoice dated after now, which places
        // the party in the first bracket.
        return AgingBuckets[0].Label;
    }
}
