/*
 * A sale invoice header whose lines are held in Lines. Each Money amount is saved as an amount
 * column and a currency column. Removing an invoice only sets IsDeleted, after which the context's
 * query filter hides it.
 */
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Sales;

public class SaleInvoice : SoftDeletableEntity
{
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid CashierId { get; set; }
    public Guid WarehouseId { get; set; }
    public Money Subtotal { get; set; }
    public Money TaxAmount { get; set; }
    public Money DiscountAmount { get; set; }
    public Money Total { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public InvoiceStatus Status { get; set; }
    public string? Notes { get; set; }
    public ICollection<SaleInvoiceLine> Lines { get; set; } = new List<SaleInvoiceLine>();
}
