/*
 * Removing a payment only sets IsDeleted, and the context's query filter then hides it. Amount is
 * saved as amount and currency columns, and each of the three links may be empty.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Treasury;

/// <summary>Money received from a customer, paid to a supplier, or refunded.</summary>
public class Payment : SoftDeletableEntity
{
    public string PaymentNumber { get; set; } = "";
    public DateTime PaymentDate { get; set; }
    public PaymentType PaymentType { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    public Money Amount { get; set; }
    public Guid? ReferenceInvoiceId { get; set; }
    public string? Notes { get; set; }
}
