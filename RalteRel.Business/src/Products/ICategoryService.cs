/*
 * Declares category reads as a tree or as a flat list, both made of CategoryTreeNode. It also
 * declares create, update, delete and move, each reporting its outcome as a Result.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Products;

public interface ICategoryService
{
    Task<List<CategoryTreeNode>> GetTreeAsync(CancellationToken ct = default);
    Task<List<CategoryTreeNode>> GetFlatAsync(CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreateCategoryRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateCategoryRequest req, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// newParentId is nullable, so a move may be given no parent.
    /// </summary>
    Task<Result> MoveAsync(Guid id, Guid? newParentId, CancellationToken ct = default);
}
