/*
 * Builds three read-only sales reports from the EF Core context: a daily summary, a ranking of top
 * products and totals per cashier. Each report turns its dates into a UTC window from the first
 * tick of the start day to the last tick of the end day, takes the currency code from the first
 * settings row, and counts only confirmed sale invoices. The daily and cashier reports then load,
 * in one second query, the customer payments that reference those invoices and match them to
 * invoices in memory. Every query uses no tracking.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Reports.Sales;

public sealed class SalesReports : ISalesReports
{
    /// <summary>
    /// One context serves every report, and each method awaits its queries one after another on it;
    /// EF Core contexts do not allow overlapping operations, so concurrent calls on one instance
    /// would fail.
    /// </summary>
    private readonly RalteRelDbContext _db;
    public SalesReports(RalteRelDbContext db) { _db = db; }

    #region Daily sales summary

    /// <summary>
    /// Per-day summary of confirmed sale invoices.
    /// Payment methods come from the sale-receipt payments that reference each invoice,
    /// collapsed into a label per invoice and summed per method for the totals.
    /// </summary>
    public async Task<DailySalesSummary> GetDailySalesAsync(DateOnly date, CancellationToken ct = default)
    {
        // Both ends are marked UTC so that InvoiceDate is compared as UTC.
        var dayStart = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // TimeOnly.MaxValue is 23:59:59.9999999, so the inclusive upper bound below covers the
        // whole day.
        var dayEnd = date.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        // With no settings row, or a null currency code, the report falls back to "EGP". With
        // several rows, the one returned is not ordered.
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";

        // Confirmed invoices for the day
        var invoices = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed
                        && i.InvoiceDate >= dayStart && i.InvoiceDate <= dayEnd)
            .Include(i => i.Customer)
            .OrderBy(i => i.InvoiceDate)
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                CustomerName = i.Customer != null ? i.Customer.NameAr : null,
                LineCount = i.Lines.Count,
                Total = i.Total.Amount,
                Tax = i.TaxAmount.Amount,
                // Line discounts stay on the lines; the invoice's own discount is on the header.
                Discount = i.DiscountAmount.Amount + i.Lines.Sum(l => l.DiscountAmount.Amount),
                Subtotal = i.Subtotal.Amount,
            })
            .ToListAsync(ct);

        // These ids become the Contains filter of the payments query. An empty day gives an empty
        // list, so no payments match.
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Payment method per referenced invoice (sale receipts only).
        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.PaymentType == PaymentType.CustomerPayment
                        && p.ReferenceInvoiceId != null
                        && invoiceIds.Contains(p.ReferenceInvoiceId!.Value))
            .Select(p => new { p.ReferenceInvoiceId, p.PaymentMethod, Amount = p.Amount.Amount })
            .ToListAsync(ct);

        // Sums payment amounts, not invoice totals. An invoice paid partly in cash and partly by
        // card adds to both methods, and an unpaid invoice adds nothing, so these totals need not
        // add up to NetSales.
        var totalsByMethod = payments
            .GroupBy(p => p.PaymentMethod)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Distinct lists each method once per invoice, in the order it first appears. Two cash
        // payments and one card payment give [Cash, Card], which is shown as the two labels joined
        // by " + ".
        var paymentByInvoice = payments
            .Where(p => p.ReferenceInvoiceId.HasValue)
            .GroupBy(p => p.ReferenceInvoiceId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.PaymentMethod).Distinct().ToList());

        // Invoices with no matching payment show "—" as their method.
        var lines = invoices.Select(i => new DailySalesLine(
            i.InvoiceNumber,
            i.InvoiceDate,
            i.CustomerName,
            i.LineCount,
            new Money(i.Total, currency),
            paymentByInvoice.TryGetValue(i.Id, out var methods)
                ? string.Join(" + ", methods.Select(MethodLabel))
                : "—")).ToList();

        // GrossSales sums subtotals, Discounts adds header and line discounts, and NetSales sums
        // totals. GetValueOrDefault gives 0 for any method that has no payments.
        return new DailySalesSummary(
            date,
            InvoiceCount: invoices.Count,
            GrossSales: new Money(invoices.Sum(i => i.Subtotal), currency),
            Discounts: new Money(invoices.Sum(i => i.Discount), currency),
            Tax: new Money(invoices.Sum(i => i.Tax), currency),
            NetSales: new Money(invoices.Sum(i => i.Total), currency),
            CashTotal: new Money(totalsByMethod.GetValueOrDefault(PaymentMethod.Cash), currency),
            CardTotal: new Money(totalsByMethod.GetValueOrDefault(PaymentMethod.Card), currency),
            BankTotal: new Money(totalsByMethod.GetValueOrDefault(PaymentMethod.BankTransfer), currency),
            CreditTotal: new Money(totalsByMethod.GetValueOrDefault(PaymentMethod.Credit), currency),
            Invoices: lines);
    }

    /// <summary>
    /// Any enum value not listed falls back to its enum name.
    /// </summary>
    private static string MethodLabel(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "نقدي",
        PaymentMethod.Card => "بطاقة",
        PaymentMethod.BankTransfer => "تحويل",
        PaymentMethod.Credit => "آجل",
        _ => m.ToString(),
    };

    #endregion

    #region Top products & cashier performance

    /// <summary>
    /// Ranks products by revenue over the inclusive date range and returns at most top rows.
    /// </summary>
    public async Task<List<TopProductRow>> GetTopProductsAsync(
        DateRange range, int top, CancellationToken ct = default)
    {
        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";

        // Grouping also uses ProductId, so two products that share a code and name stay apart.
        // Cost of goods is each line's cost at sale times its quantity. Sums are taken as nullable
        // doubles and default to 0, so amounts pass through double precision before they become
        // decimals again. The order of products with equal revenue is not defined.
        var rows = await _db.SaleInvoiceLines.AsNoTracking()
            .Where(l => l.SaleInvoice!.Status == InvoiceStatus.Confirmed
                        && l.SaleInvoice!.InvoiceDate >= startDt
                        && l.SaleInvoice!.InvoiceDate <= endDt)
            .GroupBy(l => new { l.ProductId, l.Product!.Code, l.Product!.NameAr })
            .Select(g => new
            {
                g.Key.Code,
                g.Key.NameAr,
                Qty = g.Sum(x => x.Quantity),
                Revenue = g.Sum(x => (double?)x.LineTotal.Amount) ?? 0.0,
                Cogs = g.Sum(x => (double?)(x.CostAtSale.Amount * x.Quantity)) ?? 0.0,
            })
            .OrderByDescending(x => x.Revenue)
            .Take(top)
            .ToListAsync(ct);

        // The rank is the position after ordering, starting at 1.
        return rows.Select((r, idx) =>
        {
            var rev = (decimal)r.Revenue;
            var cog = (decimal)r.Cogs;
            var profit = rev - cog;
            // Revenue of 200 and cost of 150 give a profit of 50 and a margin of 25.00. Zero or
            // negative revenue gives a margin of 0, which avoids dividing by zero.
            var margin = rev > 0 ? profit / rev * 100 : 0m;
            return new TopProductRow(
                idx + 1,
                r.Code,
                r.NameAr,
                r.Qty,
                new Money(rev, currency),
                new Money(cog, currency),
                new Money(profit, currency),
                Math.Round(margin, 2));
        }).ToList();
    }

    /// <summary>
    /// Totals confirmed sales per cashier and splits each total into cash and the rest.
    /// </summary>
    public async Task<List<CashierRow>> GetSalesByCashierAsync(
        DateRange range, CancellationToken ct = default)
    {
        var startDt = range.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = range.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        var currency = settings?.CurrencyCode ?? "EGP";

        // Confirmed invoices only, each with its cashier's name
        var invoices = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed
                        && i.InvoiceDate >= startDt
                        && i.InvoiceDate <= endDt)
            .Select(i => new
            {
                i.Id,
                i.CashierId,
                CashierName = _db.Users
                    .Where(u => u.Id == i.CashierId)
                    .Select(u => u.FullName)
                    .FirstOrDefault() ?? "—",
                Total = i.Total.Amount,
            })
            .ToListAsync(ct);

        // One payments query to attribute cash amounts per cashier
        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // Uses the same payment filter as the daily report: customer payments that reference one
        // of the loaded invoices.
        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.PaymentType == PaymentType.CustomerPayment
                        && p.ReferenceInvoiceId != null
                        && invoiceIds.Contains(p.ReferenceInvoiceId!.Value))
            .Select(p => new { p.ReferenceInvoiceId, p.PaymentMethod, Amount = p.Amount.Amount })
            .ToListAsync(ct);

        // Only cash payments count, summed per invoice.
        var cashByInvoice = payments
            .Where(p => p.PaymentMethod == PaymentMethod.Cash && p.ReferenceInvoiceId.HasValue)
            .GroupBy(p => p.ReferenceInvoiceId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Grouping uses the cashier name from the user lookup as well as the id, and a cashier
        // with no matching user is shown as "—". Rows are returned with the highest total first.
        return invoices
            .GroupBy(i => new { i.CashierId, i.CashierName })
            .Select(g =>
            {
                var total = g.Sum(x => x.Total);
                // Invoices with no cash payment add 0.
                var cash = g.Sum(x => cashByInvoice.GetValueOrDefault(x.Id));
                // The last amount is total minus cash. A total of 500 with 300 in cash gives 200,
                // which covers card, bank, credit and unpaid amounts. It becomes negative if cash
                // payments exceed the invoice totals.
                return new CashierRow(
                    g.Key.CashierId,
                    g.Key.CashierName,
                    g.Count(),
                    new Money(total, currency),
                    new Money(cash, currency),
                    new Money(total - cash, currency));
            })
            .OrderByDescending(r => r.Total.Amount)
            .ToList();
    }

    #endregion
}
