/*
 * Declares product search and maintenance, plus the ProductStockStatus values. Single lookups by
 * id, barcode or code return a nullable ProductDetail, so callers must handle no match.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Products;

public interface IProductService
{
    /// <summary>
    /// Search returns one page of ProductListItem rows rather than details.
    /// </summary>
    Task<PagedResult<ProductListItem>> SearchAsync(ProductSearchQuery query, CancellationToken ct = default);
    Task<ProductDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<ProductDetail?> GetByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<ProductDetail?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreateProductRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateProductRequest req, CancellationToken ct = default);
    /// <summary>
    /// Removal is a soft delete and is separate from ToggleActiveAsync.
    /// </summary>
    Task<Result> SoftDeleteAsync(Guid id, CancellationToken ct = default);
    Task<Result> ToggleActiveAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns a read-only list of code strings for the given prefix.
    /// </summary>
    Task<IReadOnlyList<string>> SuggestCodesAsync(string prefix, CancellationToken ct = default);
    /// <summary>
    /// Takes no input besides the token and returns the barcode as a string.
    /// </summary>
    Task<string> GenerateBarcodeAsync(CancellationToken ct = default);
}

public enum ProductStockStatus
{
    InStock,
    Low,
    Out,
    Inactive,
}
