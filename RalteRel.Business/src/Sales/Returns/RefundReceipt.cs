using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales.Returns;

/// <summary>
/// گزارشِ مالیِ یک استرداد وجه: شماره پرداخت برگشتی، مبلغ و روش استرداد،
/// و پیامد وضعیت فاکتور اصلی.
/// </summary>
public sealed record RefundReceipt(
    Guid OriginalInvoiceId,
    string OriginalInvoiceNumber,
    string PaymentNumber,
    Money RefundAmount,
    RefundMethod Method,
    bool OriginalFullyReturned);
