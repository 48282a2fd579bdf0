/*
 * Declares the fiscal period operations: listing a year's periods, closing one month and reopening
 * it, with failures returned as Result values.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;

namespace RalteRel.Accounting.Close;

public interface IPeriodCloseService
{
    Task<List<FiscalPeriod>> GetPeriodsAsync(int year, CancellationToken ct = default);
    Task<Result> CloseMonthAsync(int year, int month, CancellationToken ct = default);
    Task<Result> ReopenAsync(int year, int month, CancellationToken ct = default);
}
