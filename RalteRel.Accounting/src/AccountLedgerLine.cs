using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting;

/// <summary>One ledger row: a journal line with its running balance.</summary>
public sealed record AccountLedgerLine(
    DateTime Date,
    string EntryNumber,
    string Description,
    string Reference,
    Money Debit,
    Money Credit,
    Money RunningBalance);
