/*
 * Immutable records describe product searches and their results: a query holding filters and
 * paging, a flat row for result lists, and a fuller detail shape with per-warehouse quantities and
 * named properties.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Products;

public sealed record ProductSearchQuery
{
    public string? Text { get; init; }
    public Guid? CategoryId { get; init; }
    public bool LowStockOnly { get; init; }
    public bool OutOfStockOnly { get; init; }
    public bool IncludeInactive { get; init; }

    /// <summary>
    /// Unless a caller sets them, paging starts at page 1 with 50 items per page.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    public string? OrderBy { get; init; }
}

public sealed record ProductListItem(
    Guid Id,
    string Code,
    string? Barcode,
    string Name,
    string? CategoryName,
    decimal QuantityOnHand,
    decimal MinStockLevel,
    Money CostPrice,
    Money SalePrice,
    bool IsActive,
    ProductStockStatus Status);

/// <summary>
/// Record equality compares the two collections by reference, so details whose collections hold
/// equal contents but are separate instances are unequal.
/// </summary>
public sealed record ProductDetail(
    Guid Id,
    string Code,
    string? Barcode,
    string NameAr,
    string? NameEn,
    Guid CategoryId,
    string CategoryName,
    Guid BaseUnitId,
    string BaseUnitName,
    Money CostPrice,
    Money SalePrice,
    decimal MinStockLevel,
    string? Description,
    string? ImagePath,
    bool IsActive,
    IReadOnlyDictionary<string, string?> Properties,
    IReadOnlyList<ProductWarehouseQty> WarehouseQuantities);
