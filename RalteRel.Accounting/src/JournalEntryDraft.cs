using RalteRel.Shared.Enums;

namespace RalteRel.Accounting;

/// <summary>The header and lines of a new journal entry being created.</summary>
public sealed record JournalEntryDraft(
    DateTime EntryDate,
    string Description,
    string? Reference,
    JournalSource SourceModule,
    Guid? SourceDocumentId,
    IReadOnlyList<JournalLineDraft> Lines);
