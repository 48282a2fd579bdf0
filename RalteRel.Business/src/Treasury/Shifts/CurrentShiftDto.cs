/*
 * Immutable value-equal record carrying a shift's id, number, opening time, opener and opening
 * Money balance.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Treasury.Shifts;

public sealed record CurrentShiftDto(
    Guid Id,
    string ShiftNumber,
    DateTime OpenedAt,
    Guid OpenedBy,
    Money OpeningBalance);
