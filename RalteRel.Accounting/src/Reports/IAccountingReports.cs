/*
 * Declares three accounting reports: trial balance and balance sheet as of a date, and an income
 * statement over a date range.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting.Reports;

public interface IAccountingReports
{
    Task<TrialBalance> GetTrialBalanceAsync(DateOnly asOf, CancellationToken ct = default);
    Task<IncomeStatement> GetIncomeStatementAsync(DateRange range, CancellationToken ct = default);
    Task<BalanceSheet> GetBalanceSheetAsync(DateOnly asOf, CancellationToken ct = default);
}
