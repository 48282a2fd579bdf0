/*
 * Holds a request to return items from an original invoice, with the lines, reason and refund
 * method.
 */
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales.Returns;

/// <summary>
/// Quantity is a decimal, so fractional return amounts can be expressed.
/// </summary>
public sealed record ReturnLineRequest(Guid LineId, decimal Quantity);

public sealed record ProcessReturnRequest(
    Guid OriginalInvoiceId,
    IReadOnlyList<ReturnLineRequest> Lines,
    ReturnReason Reason,
    string? OtherReason,
    RefundMethod RefundMethod);
