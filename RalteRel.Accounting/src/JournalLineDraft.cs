using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting;

/// <summary>One debit-or-credit leg of a journal entry being created.</summary>
public sealed record JournalLineDraft(
    Guid AccountId,
    Money Debit,
    Money Credit,
    string? Description = null,
    int DisplayOrder = 0);
