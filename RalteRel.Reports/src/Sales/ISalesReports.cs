/*
 * Sales report queries: one day's summary, plus top products and per-cashier sales within a date
 * range.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Sales;

public interface ISalesReports
{
    Task<DailySalesSummary> GetDailySalesAsync(DateOnly date, CancellationToken ct = default);
    Task<List<TopProductRow>> GetTopProductsAsync(DateRange range, int top, CancellationToken ct = default);
    Task<List<CashierRow>> GetSalesByCashierAsync(DateRange range, CancellationToken ct = default);
}
