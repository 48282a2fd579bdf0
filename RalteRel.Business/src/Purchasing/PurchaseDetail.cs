/*
 * Read-only records holding one purchase invoice with its supplier, warehouse, totals, status and
 * lines, keeping names beside ids.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Purchasing;

/// <summary>
/// Record equality compares Lines by list reference, not contents.
/// </summary>
public sealed record PurchaseDetail(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    Guid SupplierId,
    string SupplierName,
    Guid WarehouseId,
    string WarehouseName,
    string? SupplierInvoiceNumber,
    Money Subtotal,
    Money Total,
    InvoiceStatus Status,
    IReadOnlyList<PurchaseDetailLine> Lines);

/// <summary>
/// Quantity is decimal, so fractional amounts fit.
/// </summary>
public sealed record PurchaseDetailLine(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string ProductCode,
    decimal Quantity,
    Money UnitCost,
    Money LineTotal);
