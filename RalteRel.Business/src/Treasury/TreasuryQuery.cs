/*
 * Query by date; Direction and Source are optional and default to null.
 */
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Treasury;

public sealed record TreasuryQuery(
    DateOnly Date,
    CashDirection? Direction = null,
    CashSource? Source = null);
