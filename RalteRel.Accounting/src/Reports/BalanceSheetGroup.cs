/*
 * Immutable record for a titled balance-sheet section, reusing IncomeLine for its items and
 * carrying a separate total.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting.Reports;

public sealed record BalanceSheetGroup(
    string TitleAr,
    IReadOnlyList<IncomeLine> Items,
    Money Total);
