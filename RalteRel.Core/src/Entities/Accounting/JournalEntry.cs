/*
 * A soft-deletable journal entry header whose Lines start as an empty list, so lines can be added
 * at once; SourceModule and SourceDocumentId point back to the document that produced it.
 */
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Accounting;

public class JournalEntry : SoftDeletableEntity
{
    public string EntryNumber { get; set; } = "";
    public DateTime EntryDate { get; set; }
    public string Description { get; set; } = "";
    public string? Reference { get; set; }
    public JournalSource SourceModule { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public JournalStatus Status { get; set; }
    public DateTime? PostedAt { get; set; }
    public Guid? PostedBy { get; set; }
    public Guid? ReversalEntryId { get; set; }
    public bool Reversed { get; set; }
    public ICollection<JournalLine> Lines { get; set; } = new List<JournalLine>();
}
