using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales.Returns;

/// <summary>
/// CustomerId and CustomerName are null when the invoice has no linked customer.
/// </summary>
public sealed record ReturnableInvoice(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime InvoiceDate,
    Guid? CustomerId,
    string? CustomerName,
    Money OriginalTotal,
    InvoiceStatus Status,
    IReadOnlyList<ReturnableLine> Lines);

/// <summary>
/// MaxReturnable sits beside OriginalQuantity and AlreadyReturned, giving the amount still
/// returnable.
/// </summary>
public sealed record ReturnableLine(
    Guid LineId,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal OriginalQuantity,
    decimal AlreadyReturned,
    decimal MaxReturnable,
    Money UnitPrice,
    Money LineTotal);
