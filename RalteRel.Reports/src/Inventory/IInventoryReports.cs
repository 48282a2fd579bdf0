/*
 * Inventory report queries, each returning a StockOnHandReport, with optional warehouse and
 * category ids.
 */
namespace RalteRel.Reports.Inventory;

public interface IInventoryReports
{
    Task<StockOnHandReport> GetStockOnHandAsync(Guid? warehouseId = null, Guid? categoryId = null, CancellationToken ct = default);
    Task<StockOnHandReport> GetLowStockAsync(Guid? warehouseId = null, CancellationToken ct = default);
}
