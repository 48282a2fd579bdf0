using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Treasury;

/// <summary>A cashier's shift at the drawer, from opening balance to the counted cash at close.</summary>
public class CashShift : BaseEntity
{
    public string ShiftNumber { get; set; } = "";
    public Guid OpenedBy { get; set; }
    public DateTime OpenedAt { get; set; }
    public Money OpeningBalance { get; set; }
    public DateTime? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
    public Money ActualCount { get; set; }
    public string? Notes { get; set; }
}
