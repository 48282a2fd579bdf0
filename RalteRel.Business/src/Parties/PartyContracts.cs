using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Parties;

/// <summary>
/// One line of a Customer/Supplier statement: a sale, a purchase, or a payment,
/// with its debit/credit effect and the running balance after it is applied.
/// </summary>
public sealed record StatementLine(
    DateTime Date,
    StatementEntryKind Kind,
    string Reference,
    string Description,
    Money Debit,
    Money Credit,
    Money RunningBalance);

/// <summary>
/// A payment received from a customer.
/// </summary>
public sealed record CollectPaymentRequest(
    Guid CustomerId,
    Money Amount,
    PaymentMethod Method,
    string? Reference,
    string? Notes);

/// <summary>
/// A payment made to a supplier.
/// </summary>
public sealed record PaySupplierRequest(
    Guid SupplierId,
    Money Amount,
    PaymentMethod Method,
    string? Reference,
    string? Notes);
