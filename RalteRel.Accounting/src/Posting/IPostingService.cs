/*
 * Declares postings for sales, returns, customer and supplier payments, expenses and expense
 * reversals, each reporting success or failure as a Result.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting.Posting;

public interface IPostingService
{
    /// <summary>
    /// The payment split maps each payment method to an amount as plain decimals, and the cost of
    /// goods sold is passed separately as one total.
    /// </summary>
    Task<Result> PostSaleAsync(SaleInvoice invoice, IReadOnlyDictionary<PaymentMethod, decimal> paymentSplit, decimal cogsTotal, CancellationToken ct = default);
    Task<Result> PostReturnAsync(SaleInvoice originalInvoice, Money refundAmount, Money cogsRestored, RefundMethod method, string? referenceNumber, CancellationToken ct = default);
    Task<Result> PostCustomerPaymentAsync(Payment payment, CancellationToken ct = default);
    Task<Result> PostSupplierPaymentAsync(Payment payment, CancellationToken ct = default);
    Task<Result> PostExpenseAsync(Expense expense, CancellationToken ct = default);
    Task<Result> PostExpenseReversalAsync(Expense expense, CancellationToken ct = default);
}
