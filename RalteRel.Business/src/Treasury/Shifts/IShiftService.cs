/*
 * Declares a user's cash shift: find the current one, open one with an opening balance, and close
 * it against the counted amount. A shift summary can then be read.
 */
using RalteRel.Core.Common;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Treasury.Shifts;

public interface IShiftService
{
    /// <summary>
    /// Returns null when the signature's nullable result applies.
    /// </summary>
    Task<CurrentShiftDto?> GetCurrentAsync(Guid userId, CancellationToken ct = default);
    Task<Result<Guid>> OpenAsync(Guid userId, Money openingBalance, CancellationToken ct = default);
    Task<Result<ShiftSummaryDto>> CloseAsync(Guid shiftId, Money actualCount, string? notes, CancellationToken ct = default);
    Task<ShiftSummaryDto?> GetSummaryAsync(Guid shiftId, CancellationToken ct = default);
}
