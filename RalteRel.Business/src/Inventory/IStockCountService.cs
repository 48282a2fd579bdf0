/*
 * Declares a stock count workflow for one warehouse. A count is started, optionally limited to
 * given products, which returns its id. Lines are then saved one by one with a counted quantity
 * and notes, and the count is completed or cancelled.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Inventory;

public interface IStockCountService
{
    Task<List<StockCountListItem>> GetAllAsync(CancellationToken ct = default);
    Task<StockCountDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Result<Guid>> StartAsync(Guid warehouseId, IReadOnlyCollection<Guid>? productIds = null,
        CancellationToken ct = default);
    Task<Result> SaveLineAsync(Guid countId, Guid lineId, decimal? countedQuantity, string? notes,
        CancellationToken ct = default);
    Task<Result> CompleteAsync(Guid countId, CancellationToken ct = default);
    Task<Result> CancelAsync(Guid countId, CancellationToken ct = default);
}
