/*
 * Immutable records that carry sales invoice data: a full invoice with its lines, a short summary
 * of a suspended invoice, and a confirmation result that wraps the full invoice.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales;

// ─── DTOs ──────────────────────────────────────────────────────────────────────

public sealed record InvoiceDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    Guid? CustomerId,
    string? CustomerName,
    Guid CashierId,
    Guid WarehouseId,
    InvoiceStatus Status,
    PaymentStatus PaymentStatus,
    Money Subtotal,
    Money DiscountAmount,
    Money TaxAmount,
    Money Total,
    string? Notes,
    IReadOnlyList<InvoiceLineDto> Lines);

/// <summary>
/// Holds only a line count and total instead of the lines themselves, and its InvoiceNumber may be
/// null.
/// </summary>
public sealed record SuspendedInvoice(
    Guid Id,
    string? InvoiceNumber,
    DateTime SuspendedAt,
    string? CustomerName,
    int LineCount,
    Money Total);

/// <summary>
/// Pairs the confirmed invoice with the amount paid, the change and the loyalty points earned.
/// </summary>
public sealed record InvoiceConfirmedResult(
    InvoiceDto Invoice,
    Money TotalPaid,
    Money Change,
    int LoyaltyPointsEarned);
