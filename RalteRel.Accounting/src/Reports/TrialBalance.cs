/*
 * Immutable records for a trial balance as of one date: per-account debit and credit rows plus
 * their totals. IsBalanced is stored as given, not derived here.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting.Reports;

public sealed record TrialBalanceRow(
    string Code,
    string NameAr,
    AccountType AccountType,
    Money Debit,
    Money Credit);

public sealed record TrialBalance(
    DateOnly AsOf,
    string Currency,
    IReadOnlyList<TrialBalanceRow> Rows,
    Money TotalDebit,
    Money TotalCredit,
    bool IsBalanced);
