/*
 * Declares listing of units of measure and creation of one, whose Result carries a Guid.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Products;

public interface IUnitOfMeasureService
{
    Task<List<UnitOfMeasureListItem>> GetAllAsync(CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreateUnitOfMeasureRequest req, CancellationToken ct = default);
}
