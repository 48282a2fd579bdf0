/*
 * Immutable record holding one date's treasury money totals, per-source buckets and transaction
 * rows.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Treasury;

public sealed record DailySummary(
    DateOnly Date,
    Money Opening,
    Money TotalIn,
    Money TotalOut,
    Money Closing,
    IReadOnlyList<SourceBucket> BySource,
    IReadOnlyList<TreasuryTransactionRow> Transactions);
