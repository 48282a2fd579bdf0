using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Treasury.Shifts;

/// <summary>
/// A shift's cash: Expected = OpeningBalance + CashIn - CashOut; Variance = ActualCount - Expected.
/// ClosedAt is null while the shift is open.
/// </summary>
public sealed record ShiftSummaryDto(
    Guid ShiftId,
    string ShiftNumber,
    Money OpeningBalance,
    Money CashIn,
    Money CashOut,
    Money Expected,
    Money ActualCount,
    Money Variance,
    DateTime? ClosedAt,
    string? Notes);
