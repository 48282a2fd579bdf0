using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting;

/// <summary>Read-only list projection of a journal entry.</summary>
public sealed record JournalEntryRow(
    Guid Id,
    string EntryNumber,
    DateTime EntryDate,
    string Description,
    string? Reference,
    JournalSource SourceModule,
    JournalStatus Status,
    Money Total,
    int LineCount,
    bool Reversed);
