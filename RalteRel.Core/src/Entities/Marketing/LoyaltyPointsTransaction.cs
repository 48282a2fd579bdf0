/*
 * A change to a customer's loyalty points, typed by TransactionType and optionally tied to an
 * invoice by ReferenceInvoiceId.
 */
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Marketing;

public class LoyaltyPointsTransaction : BaseEntity
{
    public Guid CustomerId { get; set; }
    public LoyaltyTransactionType TransactionType { get; set; }
    public int Points { get; set; }
    public Guid? ReferenceInvoiceId { get; set; }
    public string? Description { get; set; }
}
