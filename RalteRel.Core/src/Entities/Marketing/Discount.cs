using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Marketing;

/// <summary>A promotion the promotion engine weighs for a line or an invoice.</summary>
public class Discount : BaseEntity
{
    public bool IsActive { get; set; } = true;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public Money MinPurchaseAmount { get; set; }
    public DiscountAppliesTo AppliesTo { get; set; }
    public Guid? TargetId { get; set; }
    public DiscountType DiscountType { get; set; }
    public decimal Value { get; set; }
}
