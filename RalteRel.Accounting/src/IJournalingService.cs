/*
 * Declares journal operations: posting a draft to get its entry id, staging a draft to get the
 * entry itself, reversing an entry with a reason, and fetching one entry or a register over dates.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting;

public interface IJournalingService
{
    Task<Result<Guid>> PostAsync(JournalEntryDraft draft, CancellationToken ct = default);

    Task<Result<JournalEntry>> StagePostAsync(JournalEntryDraft draft, CancellationToken ct = default);

    Task<Result> ReverseAsync(Guid entryId, string reason, CancellationToken ct = default);
    Task<JournalEntry?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<List<JournalEntryRow>> GetRegisterAsync(DateRange range, CancellationToken ct = default);
}
