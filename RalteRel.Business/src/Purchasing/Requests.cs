using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Purchasing;

/// <summary>Search filters for the purchase invoice list.</summary>
/// <param name="Page">1-based page index.</param>
/// <param name="PageSize">Page size.</param>
/// <param name="Text">Optional free-text filter.</param>
public sealed record PurchaseSearchQuery(
    int Page = 1,
    int PageSize = 50,
    string? Text = null);

/// <summary>One row in the purchase invoice list.</summary>
public sealed record PurchaseListItem(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string SupplierName,
    int LineCount,
    Money Total,
    RalteRel.Shared.Enums.InvoiceStatus Status);

/// <summary>A single line on a purchase invoice.</summary>
public sealed record PurchaseLineRequest(
    Guid ProductId,
    decimal Quantity,
    Money UnitCost);

/// <summary>Input payload for creating a purchase invoice.</summary>
public sealed record CreatePurchaseRequest(
    Guid SupplierId,
    Guid WarehouseId,
    DateTime InvoiceDate,
    string? SupplierInvoiceNumber,
    IReadOnlyList<PurchaseLineRequest> Lines);

/// <summary>Input payload for updating a purchase invoice.</summary>
public sealed record UpdatePurchaseRequest(
    Guid Id,
    Guid SupplierId,
    Guid WarehouseId,
    DateTime InvoiceDate,
    string? SupplierInvoiceNumber,
    IReadOnlyList<PurchaseLineRequest> Lines);
