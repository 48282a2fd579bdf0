/*
 * A purchase invoice from a supplier into a warehouse, with its lines in Lines, an empty list on
 * new invoices, stored money totals, and separate PaymentStatus and Status. SupplierInvoiceNumber
 * keeps the supplier's own number beside InvoiceNumber; Supplier and Warehouse are null unless
 * loaded or set.
 */
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Purchasing;

public class PurchaseInvoice : BaseEntity
{
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public Guid SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    public Guid WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public Money Subtotal { get; set; }
    public Money TaxAmount { get; set; }
    public Money DiscountAmount { get; set; }
    public Money Total { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public InvoiceStatus Status { get; set; }
    public ICollection<PurchaseInvoiceLine> Lines { get; set; } = new List<PurchaseInvoiceLine>();
}
