/*
 * One product line of a purchase invoice, linked by PurchaseInvoiceId, with quantity, unit cost,
 * tax and a stored LineTotal.
 */
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Purchasing;

public class PurchaseInvoiceLine : BaseEntity
{
    public Guid PurchaseInvoiceId { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public Money UnitCost { get; set; }
    public Money TaxAmount { get; set; }
    public Money LineTotal { get; set; }
}
