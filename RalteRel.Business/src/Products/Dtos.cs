/*
 * Immutable record shapes for product data: a per-warehouse quantity row, and create and update
 * requests carrying codes, names in two languages, category and base unit ids, Money prices, a
 * minimum stock level and optional extras.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Products;

public sealed record ProductWarehouseQty(Guid WarehouseId, string WarehouseName, decimal Quantity);

public sealed record CreateProductRequest(
    string Code,
    string Barcode,
    string NameAr,
    string NameEn,
    Guid CategoryId,
    Guid BaseUnitId,
    Money CostPrice,
    Money SalePrice,
    decimal MinStockLevel,
    string? Description,
    string? ImagePath,
    IReadOnlyDictionary<string, string>? Properties);

/// <summary>
/// Repeats every create field plus Id, so each update sends the product's full state.
/// </summary>
public sealed record UpdateProductRequest(
    Guid Id,
    string Code,
    string Barcode,
    string NameAr,
    string NameEn,
    Guid CategoryId,
    Guid BaseUnitId,
    Money CostPrice,
    Money SalePrice,
    decimal MinStockLevel,
    string? Description,
    string? ImagePath,
    IReadOnlyDictionary<string, string>? Properties);
