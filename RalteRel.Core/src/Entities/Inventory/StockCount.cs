/*
 * A soft-deletable count of one warehouse; Lines start empty, Status starts at Draft, the enum's
 * zero value, and CompletedAt stays null until set.
 */
namespace RalteRel.Core.Entities.Inventory;

public class StockCount : SoftDeletableEntity
{
    public string CountNumber { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public Guid WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public Guid CountedBy { get; set; }
    public StockCountStatus Status { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Notes { get; set; }
    public ICollection<StockCountLine> Lines { get; set; } = new List<StockCountLine>();
}
