/*
 * Party report queries: top customers within a date range and aging reports for customers and for
 * suppliers.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Parties;

public interface IPartyReports
{
    Task<List<TopCustomerRow>> GetTopCustomersAsync(DateRange range, int top, CancellationToken ct = default);
    Task<AgingReport> GetCustomerAgingAsync(CancellationToken ct = default);
    Task<AgingReport> GetSupplierAgingAsync(CancellationToken ct = default);
}
