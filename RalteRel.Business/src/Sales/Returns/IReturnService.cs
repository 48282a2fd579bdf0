using RalteRel.Core.Common;

namespace RalteRel.Business.Sales.Returns;

/// <summary>
/// Returns work against confirmed sales invoices only, checking both quantity and refund against
/// what earlier returns already used.
/// </summary>
public interface IReturnService
{
    /// <summary>
    /// Look up a confirmed sales invoice by its human-readable number
    /// (e.g. "INV-26-001") or by its Guid string. Returns the original's
    /// header + lines so the UI can show what's returnable, alongside
    /// the cumulative records from prior returns already applied.
    /// </summary>
    Task<ReturnableInvoice> GetOriginalAsync(string invoiceNumberOrId, CancellationToken ct = default);

    /// <summary>
    /// Persist a partial-or-full return:
    ///   1. Validate quantities ≤ remaining-returnable per line.
    ///   2. Validate refund total ≤ remaining-refundable across all
    ///      payments (so cash-over-refund blocks).
    ///   3. Write rows: Inventory.Returns container with Approved status,
    ///      Items.ReturnDetails_*, Sales.ReturnReceipts, Sales.ReturnDetails_*,
    ///      Treasury.CashTransactions (ReturnRefund per applied refund),
    ///      Accounting.JournalEntry (audit), Update Quantity on each item.
    ///   4. Return the receipt details for the printer service to format.
    /// </summary>
    Task<Result<RefundReceipt>> ProcessAsync(ProcessReturnRequest req, CancellationToken ct = default);
}

/// <summary>
/// Reasons are a closed set; Other catches anything not listed.
/// </summary>
public enum ReturnReason
{
    Damaged,
    WrongProduct,
    WrongQuantity,
    CustomerRequest,
    Other,
}
