using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Treasury;

/// <summary>A movement of the cash drawer; Amount is positive and Direction gives the sign.</summary>
public class CashTransaction : BaseEntity
{
    public DateTime TransactionDate { get; set; }
    public Money Amount { get; set; }
    public CashDirection Direction { get; set; }
    public CashSource Source { get; set; }
    public string? ReferenceType { get; set; }
    public Guid? ReferenceId { get; set; }
    public Guid? ShiftId { get; set; }
    public string? Notes { get; set; }
    public Guid? RecordedBy { get; set; }
}
