namespace RalteRel.Shared.Enums
{
    /// <summary>
    /// Draft -> Confirmed is the normal lifecycle of a sale or purchase invoice;
    /// Returned marks an invoice that has been reversed by a return.
    /// </summary>
    public enum InvoiceStatus
    {
        /// <summary>
        /// Ordinals may be persisted, so keep existing positions and add new states only at the
        /// end.
        /// </summary>
        Draft,
        Confirmed,
        Returned,
        Cancelled
    }

    /// <summary>
    /// Credit here means paid on account rather than by card; it pairs with PaymentStatus.Credit.
    /// </summary>
    public enum PaymentMethod
    {
        Cash,
        Card,
        BankTransfer,
        Credit
    }

    /// <summary>
    /// Whether the invoice is settled on the spot, partially, or entirely on account.
    /// </summary>
    public enum PaymentStatus
    {
        /// <summary>
        /// Credit means nothing was settled at the time of sale, and PartiallyPaid means some
        /// amount was settled and the rest is still owed.
        /// </summary>
        Paid,
        PartiallyPaid,
        Credit,
        Pending
    }

    /// <summary>
    /// What a free-standing payment/refund voucher (not an invoice) is about.
    /// </summary>
    public enum PaymentType
    {
        CustomerPayment,
        SupplierPayment,
        Refund
    }

    /// <summary>
    /// How refunded money goes back to the customer.
    /// </summary>
    public enum RefundMethod
    {
        Cash,
        CreditToCustomer
    }
}
