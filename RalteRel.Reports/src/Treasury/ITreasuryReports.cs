/*
 * Treasury report query giving expenses grouped by category within a date range.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Treasury;

public interface ITreasuryReports
{
    Task<ExpensesByCategoryReport> GetExpensesByCategoryAsync(DateRange range, CancellationToken ct = default);
}
