using System;
using System.Collections.Generic;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales.Returns;

/// <summary>
/// One line of a return request: which original line and how many units come back.
/// The quantity is validated server-side against (original − already returned).
/// </summary>
public sealed record ReturnLineRequest(Guid LineId, decimal Quantity);

/// <summary>Everything the dialog collects for a return.</summary>
public sealed record ProcessReturnRequest(
    Guid OriginalInvoiceId,
    ReturnReason Reason,
    string? OtherReason,
    RefundMethod RefundMethod,
    IReadOnlyList<ReturnLineRequest> Lines);

/// <summary>Original invoice + what's returnable on each line (already-returned netted out).</summary>
public sealed record ReturnableInvoice(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    Guid? CustomerId,
    string? CustomerName,
    Money InvoiceTotal,
    InvoiceStatus Status,
    IReadOnlyList<ReturnableLine> Lines);

/// <summary>
/// Returnable is OriginalQty minus AlreadyReturned, floored at zero. Already-returned units are
/// counted per product, so two lines of one product share the same AlreadyReturned figure.
/// </summary>
public sealed record ReturnableLine(
    Guid LineId,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal OriginalQty,
    decimal AlreadyReturned,
    decimal Returnable,
    Money UnitPrice,
    Money OriginalLineTotal);

/// <summary>Result of a processed return.</summary>
public sealed record RefundReceipt(
    Guid SaleInvoiceId,
    string InvoiceNumber,
    string PaymentNumber,
    Money RefundAmount,
    RefundMethod RefundMethod,
    bool FullyReturned);
