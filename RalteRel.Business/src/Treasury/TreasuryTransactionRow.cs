/*
 * Immutable records hold treasury cash data: one row per recorded cash movement, plus money-in and
 * money-out totals for each cash source.
 */
namespace RalteRel.Business.Treasury;

public sealed record TreasuryTransactionRow(
    Guid Id,
    DateTime TransactionDate,
    Shared.Enums.CashDirection Direction,
    Shared.Enums.CashSource Source,
    Core.ValueObjects.Money Amount,
    string ReferenceType,
    Guid? ReferenceId,
    string? Notes,
    Guid? RecordedBy);

/// <summary>
/// Holds incoming and outgoing totals as two separate amounts, not one net figure.
/// </summary>
public sealed record SourceBucket(
    Shared.Enums.CashSource Source,
    Core.ValueObjects.Money TotalIn,
    Core.ValueObjects.Money TotalOut);
