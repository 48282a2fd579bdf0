namespace RalteRel.Business.Sales;

/// <summary>An edit to a sale line: quantity change and optional unit-price override.</summary>
public sealed record UpdateLineRequest(decimal? Quantity, Core.ValueObjects.Money? UnitPriceOverride);

/// <summary>A discount to apply to an invoice: kind, value and reason.</summary>
public sealed record DiscountRequest(DiscountKind Kind, decimal Value, string? Reason);

/// <summary>One payment tender to record against an invoice: method, amount and optional external reference.</summary>
public sealed record PaymentRequest(RalteRel.Shared.Enums.PaymentMethod Method, Core.ValueObjects.Money Amount, string? Reference);

/// <summary>A detail row of the invoice — product identity, quantity, unit price, discount/tax, and the line total.</summary>
public sealed record InvoiceLineDto(
    Guid LineId, Guid ProductId, string ProductCode, string ProductName,
    decimal Quantity, Core.ValueObjects.Money UnitPrice,
    Core.ValueObjects.Money LineDiscount, Core.ValueObjects.Money LineTax, Core.ValueObjects.Money LineTotal);
