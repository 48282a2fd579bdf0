using RalteRel.Core.Common;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Treasury;

/// <summary>
/// Money values carry a currency, and balances and daily summaries are asked for per currency.
/// </summary>
public interface ITreasuryService
{
    Task<Money> GetCurrentBalanceAsync(string currency, CancellationToken ct = default);
    Task<DailySummary> GetDayAsync(DateOnly date, string currency, CancellationToken ct = default);

    Task<IReadOnlyList<TreasuryTransactionRow>> SearchAsync(
        TreasuryQuery query, CancellationToken ct = default);

    /// <summary>
    /// Manual in and out entries take a free-text source and optional notes, and return the new
    /// transaction id.
    /// </summary>
    Task<Result<Guid>> RecordManualInAsync(Money amount, string source, string? notes, CancellationToken ct = default);
    Task<Result<Guid>> RecordManualOutAsync(Money amount, string source, string? notes, CancellationToken ct = default);

    /// <summary>
    /// Move cash from the counter to the bank — recorded as a CashOut
    /// transaction with CashSource.Transfer. Pass the bank account name
    /// (e.g. "Bank Melli") in `bankName` for the audit trail.
    /// </summary>
    Task<Result<Guid>> TransferToBankAsync(Money amount, string bankName, string? referenceNo, CancellationToken ct = default);

    /// <summary>
    /// Lower-level writer used by sales/purchases when they need to record a
    /// transaction inside their own DbContext scope. Stages the CashTransaction
    /// entity onto the provided context's ChangeTracker without saving — the
    /// caller decides when to commit. The balance delta lands on the row.
    /// </summary>
    CashTransaction StageRecord(
        CashDirection direction, CashSource source, Money amount,
        string referenceType, Guid? referenceId, Guid? shiftId, string? notes);
}
