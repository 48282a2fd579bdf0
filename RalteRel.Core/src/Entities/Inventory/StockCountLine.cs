/*
 * One product of a stock count; CountedQuantity is null until a figure is entered, so an uncounted
 * line differs from a zero count.
 */
using RalteRel.Core.Entities.Catalog;

namespace RalteRel.Core.Entities.Inventory;

public class StockCountLine : BaseEntity
{
    public Guid StockCountId { get; set; }
    public StockCount? StockCount { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal ExpectedQuantity { get; set; }
    public decimal? CountedQuantity { get; set; }
    public string? Notes { get; set; }
}
