/*
 * Declares the sales-invoice workflow and the DiscountKind values. A draft is created, and its
 * lines are then added, updated, removed or discounted. Each of these calls returns the refreshed
 * InvoiceDto inside a Result. The draft is then confirmed with payments, suspended under a tag and
 * later resumed, or voided with a reason.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Sales;

public enum DiscountKind { Percent, Amount }

public interface ISalesService
{
    Task<Result<Guid>> CreateDraftAsync(CreateInvoiceRequest req, CancellationToken ct = default);
    Task<Result<InvoiceDto>> GetDraftAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Line edits return the whole invoice, so a caller can redraw totals from one response.
    /// </summary>
    Task<Result<InvoiceDto>> AddLineAsync(Guid invoiceId, AddLineRequest line, CancellationToken ct = default);
    Task<Result<InvoiceDto>> UpdateLineAsync(Guid invoiceId, Guid lineId, UpdateLineRequest req, CancellationToken ct = default);
    Task<Result<InvoiceDto>> RemoveLineAsync(Guid invoiceId, Guid lineId, CancellationToken ct = default);
    Task<Result<InvoiceDto>> ApplyDiscountAsync(Guid invoiceId, DiscountRequest req, CancellationToken ct = default);
    Task<Result<InvoiceDto>> ApplyLineDiscountAsync(Guid invoiceId, Guid lineId, DiscountRequest req, CancellationToken ct = default);
    /// <summary>
    /// Payments come as a list, so one invoice can be settled with several PaymentRequest entries.
    /// </summary>
    Task<Result<InvoiceConfirmedResult>> ConfirmAsync(Guid invoiceId, IReadOnlyList<PaymentRequest> payments, CancellationToken ct = default);
    Task<Result> SuspendAsync(Guid invoiceId, string tag, CancellationToken ct = default);
    /// <summary>
    /// Lists the suspended invoices whose ids ResumeAsync accepts.
    /// </summary>
    Task<IReadOnlyList<SuspendedInvoice>> GetSuspendedAsync(CancellationToken ct = default);
    Task<Result<InvoiceDto>> ResumeAsync(Guid invoiceId, CancellationToken ct = default);
    Task<Result> VoidAsync(Guid invoiceId, string reason, CancellationToken ct = default);
}
