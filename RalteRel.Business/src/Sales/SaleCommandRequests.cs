using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Sales;

/// <summary>
/// Request to create a sales invoice.
/// </summary>
public sealed record CreateInvoiceRequest(
    Guid? CustomerId,
    Guid WarehouseId,
    string? Notes);

/// <summary>
/// Request to add a line to an existing invoice. The product is identified by
/// <see cref="ProductId"/>, <see cref="Barcode"/>, or <see cref="Code"/>.
/// </summary>
public sealed record AddLineRequest(
    Guid? ProductId,
    string? Barcode,
    string? Code,
    decimal Quantity,
    Money? UnitPriceOverride);
