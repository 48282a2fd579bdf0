/*
 * Builds the dashboard: GetSnapshotAsync gathers sales KPIs with prior-period comparisons, hourly
 * and daily revenue, payment-method totals, stock, receivables, payables and open-shift age into
 * one snapshot. GetAlertsAsync turns a smaller set of checks into alert entries. Every database
 * read uses AsNoTracking and nothing is written. ComputeSalesAsync supplies count, distinct
 * customers and total for a date range, and BuildKpi pairs a current and a previous period into a
 * KPI with a percent change. The clock supplies the current UTC time, and the treasury and backup
 * services supply the cash balance and the last backup date.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Backup;
using RalteRel.Business.Treasury;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Dashboard;

/// <summary>
/// Keeps no state between calls beyond the injected context and services, so each call queries
/// afresh.
/// </summary>
public sealed class DashboardService : IDashboardService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly ITreasuryService _treasury;
    private readonly IBackupService _backup;

    public DashboardService(RalteRelDbContext db, IClock clock, ITreasuryService treasury, IBackupService backup)
    {
        _db = db;
        _clock = clock;
        _treasury = treasury;
        _backup = backup;
    }

    public async Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Falls back to EGP when there is no settings row or its code is null, and every Money in
        // the snapshot uses this currency.
        var currency = (await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct))?.CurrencyCode ?? "EGP";
        var now = _clock.UtcNow;
        var today = DateOnly.FromDateTime(now);

        // The six period queries are awaited one after another because a single DbContext does not
        // allow concurrent operations.
        var (todayCount, todayCustomers, todayTotal) = await ComputeSalesAsync(today, today, currency, ct);
        var yesterday = today.AddDays(-1);
        var (ydCount, ydCustomers, ydTotal) = await ComputeSalesAsync(yesterday, yesterday, currency, ct);

        var weekRange = DateRange.ThisWeek(today);
        var (weekCount, weekCustomers, weekTotal) = await ComputeSalesAsync(weekRange.Start, weekRange.End, currency, ct);
        // The previous week is the current week range shifted back seven days, so it has the same
        // length and weekday alignment.
        var prevWeekRange = new DateRange(weekRange.Start.AddDays(-7), weekRange.End.AddDays(-7));
        var (lwCount, lwCustomers, lwTotal) = await ComputeSalesAsync(prevWeekRange.Start, prevWeekRange.End, currency, ct);

        var monthRange = DateRange.ThisMonth(today);
        var (monthCount, monthCustomers, monthTotal) = await ComputeSalesAsync(monthRange.Start, monthRange.End, currency, ct);
        // The previous month ends the day before this month's range starts and begins on the first
        // of that month. For example, a range starting 1 March gives the whole of February.
        var prevMonthEnd = monthRange.Start.AddDays(-1);
        var prevMonthStart = new DateOnly(prevMonthEnd.Year, prevMonthEnd.Month, 1);
        var (lmCount, lmCustomers, lmTotal) = await ComputeSalesAsync(prevMonthStart, prevMonthEnd, currency, ct);

        // These bounds span the whole UTC calendar day, from midnight to the last tick, and the
        // queries compare against them inclusively.
        var todayStart = today.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var todayEnd = today.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);

        // Per-hour
        var hourlyRevenue = new decimal[24];
        var hourly = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed && i.InvoiceDate >= todayStart && i.InvoiceDate <= todayEnd)
            .Select(i => new { i.InvoiceDate, i.Total.Amount })
            .ToListAsync(ct);
        foreach (var h in hourly)
        {
            // Invoices are selected by UTC day but bucketed by the machine's local hour. Hour is
            // always 0–23, so the index always fits the 24-slot array.
            var local = h.InvoiceDate.ToLocalTime();
            hourlyRevenue[local.Hour] += h.Amount;
        }

        // Per-day revenue for the current week
        var weekStart = weekRange.Start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var weekEnd = weekRange.End.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var weeklyRevenue = new decimal[7];
        var weekly = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed && i.InvoiceDate >= weekStart && i.InvoiceDate <= weekEnd)
            .Select(i => new { i.InvoiceDate, i.Total.Amount })
            .ToListAsync(ct);
        foreach (var w in weekly)
        {
            var date = DateOnly.FromDateTime(w.InvoiceDate.ToLocalTime());
            // The index is the number of days since the week's first day. A local-time shift can
            // move an invoice onto a day outside the range, and the bounds check drops it instead
            // of throwing.
            var idx = date.DayNumber - weekRange.Start.DayNumber;
            if (idx is >= 0 and < 7) weeklyRevenue[idx] += w.Amount;
        }

        // Payment methods today
        var paymentMethodTotals = new Dictionary<PaymentMethod, decimal>();
        // Fetches today's confirmed invoice ids first so that payments can be matched to them with
        // a Contains filter.
        var todayInvoiceIds = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed && i.InvoiceDate >= todayStart && i.InvoiceDate <= todayEnd)
            .Select(i => i.Id)
            .ToListAsync(ct);
        // With no invoices today, the payment query is skipped and the dictionary stays empty.
        if (todayInvoiceIds.Count > 0)
        {
            var payResult = await _db.Payments.AsNoTracking()
                .Where(p => p.PaymentType == PaymentType.CustomerPayment && p.ReferenceInvoiceId != null && todayInvoiceIds.Contains(p.ReferenceInvoiceId.Value))
                .Select(p => new { p.PaymentMethod, p.Amount.Amount })
                .ToListAsync(ct);
            // Only customer payments that reference one of today's invoices count. Totals are
            // summed per method in memory, and methods with no payments are absent rather than
            // zero.
            paymentMethodTotals = payResult
                .GroupBy(p => p.PaymentMethod)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        }

        // Cash balance
        var treasuryBalance = await _treasury.GetCurrentBalanceAsync(currency, ct);

        // Inventory valuation
        var inventoryRows = await _db.InventoryQuantities.AsNoTracking()
            .Join(_db.Products.AsNoTracking(), iq => iq.ProductId, p => p.Id, (iq, p) => new { iq.Quantity, p.CostPrice.Amount, p.MinStockLevel, p.Code, p.NameAr })
            .ToListAsync(ct);
        // Valuation multiplies each inventory row's quantity by its product's cost price. The rows
        // come from an inner join, so quantities with no matching product are left out.
        var inventoryValuation = new Money(
            inventoryRows.Sum(r => r.Quantity * r.Amount), currency);

        // A product counts as low when its quantity is at or below its minimum, so a quantity of 0
        // against a minimum of 0 still counts. The list keeps the five lowest quantities.
        var lowStockCount = inventoryRows.Count(r => r.Quantity <= r.MinStockLevel);
        var lowStock = inventoryRows
            .Where(r => r.Quantity <= r.MinStockLevel)
            .OrderBy(r => r.Quantity)
            .Take(5)
            .Select(r => new LowStockSnapshot(r.Code, r.NameAr, r.Quantity, r.MinStockLevel))
            .ToList();

        // Top 5 products (this week)
        var topQuery = await _db.SaleInvoiceLines.AsNoTracking()
            .Where(l => l.SaleInvoice.Status == InvoiceStatus.Confirmed && l.SaleInvoice.InvoiceDate >= weekStart && l.SaleInvoice.InvoiceDate <= weekEnd)
            .GroupBy(l => new { l.ProductId, l.Product.Code, l.Product.NameAr })
            .Select(g => new
            {
                g.Key.Code,
                g.Key.NameAr,
                Qty = g.Sum(x => (double?)x.Quantity) ?? 0,
                Revenue = g.Sum(x => (double?)x.LineTotal.Amount) ?? 0,
            })
            .OrderByDescending(x => x.Revenue)
            .Take(5)
            .ToListAsync(ct);
        // The query sums quantity and line total as nullable double so that an empty sum yields 0
        // in SQL, then casts back to decimal here. The five rows are the week's highest by revenue
        // among confirmed invoices.
        var topProducts = topQuery
            .Select(r => new TopProductSnapshot(r.Code, r.NameAr, (decimal)r.Qty, new Money((decimal)r.Revenue, currency)))
            .ToList();

        // Receivables overdue
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.CurrentBalance.Amount > 0m)
            .Select(c => new
            {
                c.Code,
                c.NameAr,
                c.CurrentBalance.Amount,
                LastInvoice = _db.SaleInvoices.AsNoTracking()
                    .Where(i => i.CustomerId == c.Id && i.Status == InvoiceStatus.Confirmed)
                    .Max(i => (DateTime?)i.InvoiceDate),
            })
            .ToListAsync(ct);

        // Days overdue are whole days since the customer's last confirmed invoice, truncated, so
        // 45.7 days gives 45. Customers with no confirmed invoice get 0 and so never pass the
        // 30-day cut.
        var overdue = customers
            .Select(c =>
            {
                var days = c.LastInvoice is { } last ? (int)(now - last).TotalDays : 0;
                return new OverdueSnapshot(c.Code, c.NameAr, new Money(c.Amount, currency), days);
            })
            .Where(o => o.DaysOverdue >= 30)
            .OrderByDescending(o => o.DaysOverdue)
            .ToList();
        // The total covers every overdue customer, while only the five with the most days are
        // returned in the list.
        var overdueTotal = new Money(overdue.Sum(o => o.Balance.Amount), currency);
        var overdueTop5 = overdue.Take(5).ToList();

        // Payables due
        var supplierBalances = await _db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive && s.CurrentBalance.Amount > 0m)
            .Select(s => s.CurrentBalance.Amount)
            .ToListAsync(ct);
        // Payables are the sum of all positive balances of active suppliers, with no date
        // condition applied.
        var payablesDue = new Money(supplierBalances.Sum(), currency);
        var payablesCount = supplierBalances.Count;

        // Cash shift
        var shift = await _db.CashShifts.AsNoTracking()
            .Where(s => s.ClosedAt == null)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => (DateTime?)s.OpenedAt)
            .FirstOrDefaultAsync(ct);
        // Whole hours since the latest still-open shift opened, truncated. The value is null when
        // no shift is open.
        int? shiftHours = shift.HasValue ? (int)(now - shift.Value).TotalHours : null;

        // Each sales KPI compares the current period with the one before it through BuildKpi.
        return new DashboardSnapshot(
            Currency: currency,
            ComputedAt: now,
            TodaySales: BuildKpi((todayCount, todayCustomers, todayTotal), (ydCount, ydCustomers, ydTotal), currency),
            WeekSales: BuildKpi((weekCount, weekCustomers, weekTotal), (lwCount, lwCustomers, lwTotal), currency),
            MonthSales: BuildKpi((monthCount, monthCustomers, monthTotal), (lmCount, lmCustomers, lmTotal), currency),
            CashOnHand: treasuryBalance,
            LowStockCount: lowStockCount,
            InventoryValue: inventoryValuation,
            OverdueReceivables: overdueTotal,
            OverdueReceivablesCount: overdue.Count,
            OverduePayables: payablesDue,
            OverduePayablesCount: payablesCount,
            OpenShiftHours: shiftHours,
            SalesByHourToday: hourlyRevenue,
            SalesByDayThisWeek: weeklyRevenue,
            SalesByMethodToday: paymentMethodTotals,
            TopProducts: topProducts,
            LowStockTop: lowStock,
            OverdueCustomers: overdueTop5);
    }

    /// <summary>
    /// Alerts are appended in a fixed order: low stock, receivables, long shift, backup. Each check
    /// runs its own query.
    /// </summary>
    public async Task<List<DashboardAlert>> GetAlertsAsync(CancellationToken ct = default)
    {
        var list = new List<DashboardAlert>();

        // Counts the joined rows at or below minimum in the database, unlike the snapshot, which
        // loads the rows and counts in memory.
        var lowStockCount = await (from iq in _db.InventoryQuantities.AsNoTracking()
                                 join p in _db.Products.AsNoTracking() on iq.ProductId equals p.Id
                                 where iq.Quantity <= p.MinStockLevel
                                 select 1).CountAsync(ct);
        if (lowStockCount > 0)
            list.Add(new DashboardAlert("low-stock", AlertSeverity.Warning, $"{lowStockCount} منتج تحت الحد الأدنى", "/reports/low-stock"));

        // Counts every active customer with a positive balance, whatever the invoice age, and
        // alerts only when there are more than five.
        var overdueCount = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.CurrentBalance.Amount > 0m)
            .CountAsync(ct);
        if (overdueCount > 5)
            list.Add(new DashboardAlert("overdue-ar", AlertSeverity.Info, $"{overdueCount} عميل عليه رصيد مستحق", "/reports/ar-aging"));

        var openShift = await _db.CashShifts.AsNoTracking()
            .Where(s => s.ClosedAt == null)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => (DateTime?)s.OpenedAt)
            .FirstOrDefaultAsync(ct);
        if (openShift.HasValue)
        {
            // A shift open for 11 hours 59 minutes truncates to 11 and raises nothing. From 12
            // whole hours on, it warns.
            var hours = (int)(_clock.UtcNow - openShift.Value).TotalHours;
            if (hours >= 12)
                list.Add(new DashboardAlert("long-shift", AlertSeverity.Warning, $"وردية مفتوحة منذ {hours} ساعة", "/pos"));
        }

        var lastBackup = await _backup.GetLastBackupDateAsync(ct);
        // The null case is handled first below, so int.MaxValue only keeps the variable assigned.
        var daysSinceBackup = lastBackup is null ? int.MaxValue : (int)(_clock.UtcNow - lastBackup.Value).TotalDays;
        // No backup, or a backup 7 or more days old, is Danger. One to six days is Warning, and
        // under one whole day adds nothing.
        if (lastBackup is null)
            list.Add(new DashboardAlert("no-backup", AlertSeverity.Danger, "لا توجد نسخة احتياطية. اعمل باكاب الآن!", "/settings/backup"));
        else if (daysSinceBackup >= 7)
            list.Add(new DashboardAlert("old-backup", AlertSeverity.Danger, $"آخر باكاب قبل {daysSinceBackup} يوم — خطر فقدان البيانات.", "/settings/backup"));
        else if (daysSinceBackup >= 1)
            list.Add(new DashboardAlert("stale-backup", AlertSeverity.Warning, $"آخر باكاب قبل {daysSinceBackup} يوم. نوصي بنسخة جديدة.", "/settings/backup"));

        return list;
    }

    /// <summary>
    /// Converts the inclusive date range to UTC day bounds and loads the customer id and total of
    /// confirmed invoices. The unique-customer figure skips invoices with no customer, but those
    /// invoices still count in the invoice count and the total.
    /// </summary>
    private async Task<(int count, int uniqueCustomers, decimal total)> ComputeSalesAsync(
        DateOnly start, DateOnly end, string currency, CancellationToken ct)
    {
        var startDt = start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var endDt = end.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var rows = await _db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Confirmed && i.InvoiceDate >= startDt && i.InvoiceDate <= endDt)
            .Select(i => new { i.CustomerId, i.Total.Amount })
            .ToListAsync(ct);
        return (rows.Count,
            rows.Where(r => r.CustomerId != null).Select(r => r.CustomerId!.Value).Distinct().Count(),
            rows.Sum(r => r.Amount));
    }

    /// <summary>
    /// Delta is the percent change rounded to one decimal: a previous total of 200 and a current
    /// total of 250 give 25.0. With no positive previous total, any current sales give 100, and no
    /// sales give null.
    /// </summary>
    private static SalesKpi BuildKpi((int count, int customers, decimal total) cur,
                                     (int count, int customers, decimal total) prev,
                                     string currency)
    {
        decimal? delta = null;
        if (prev.total > 0m)
            delta = Math.Round((cur.total - prev.total) / prev.total * 100m, 1);
        else if (cur.total > 0m)
            delta = 100m;
        return new SalesKpi(new Money(cur.total, currency), cur.count, cur.customers, new Money(prev.total, currency), delta);
    }
}
