/*
 * Soft-deletable, so a removed movement stays as a marked row; MovementType classifies it,
 * CostAtMovement keeps its cost, and ReferenceType is an empty string, never null, when unset.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Inventory;

/// <summary>A signed stock change; ReferenceType/ReferenceId name the document behind it.</summary>
public class InventoryMovement : SoftDeletableEntity
{
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public MovementType MovementType { get; set; }
    public decimal Quantity { get; set; }
    public Money CostAtMovement { get; set; }
    public string ReferenceType { get; set; } = "";
    public Guid? ReferenceId { get; set; }
    public DateTime MovementDate { get; set; }
    public string? Notes { get; set; }
}
