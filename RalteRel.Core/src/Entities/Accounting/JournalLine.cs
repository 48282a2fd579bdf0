/*
 * One line of a journal entry with Debit and Credit amounts; its JournalEntry and Account
 * navigations are null until loaded or assigned, despite their non-nullable types.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Accounting;

public class JournalLine : BaseEntity
{
    public Guid JournalEntryId { get; set; }
    public JournalEntry JournalEntry { get; set; } = null!;
    public Guid AccountId { get; set; }
    public Account Account { get; set; } = null!;
    public Money Debit { get; set; }
    public Money Credit { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
}
