/*
 * Product and Warehouse are null unless loaded or set; ProductId and WarehouseId identify the pair
 * whose Quantity this row holds.
 */
using RalteRel.Core.Entities.Catalog;

namespace RalteRel.Core.Entities.Inventory;

/// <summary>Stock of one product in one warehouse.</summary>
public class InventoryQuantity : BaseEntity
{
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public decimal Quantity { get; set; }
}
