/*
 * One product line of a sale invoice, tied to its header by SaleInvoiceId. UnitPrice,
 * DiscountAmount, TaxAmount, CostAtSale and LineTotal are each saved as an amount column and a
 * currency column.
 */
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Sales;

public class SaleInvoiceLine : BaseEntity
{
    public Guid SaleInvoiceId { get; set; }
    public SaleInvoice SaleInvoice { get; set; } = null!;
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public Money UnitPrice { get; set; }
    public Money DiscountAmount { get; set; }
    public Money TaxAmount { get; set; }
    public Money CostAtSale { get; set; }
    public Money LineTotal { get; set; }
    public int DisplayOrder { get; set; }
}
