namespace RalteRel.Shared.Enums
{
    /// <summary>
    /// The five fundamental account groups every double-entry ledger is built on.
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Stored by ordinal position, so reordering or inserting values changes the meaning of
        /// persisted data; append new values at the end only.
        /// </summary>
        Asset,
        Liability,
        Equity,
        Revenue,
        Expense
    }

    /// <summary>
    /// The module that created a journal entry.
    /// </summary>
    public enum JournalSource
    {
        /// <summary>
        /// Same rule as AccountType: the ordinal is the stored value, so new sources go at the end.
        /// </summary>
        Sales,
        Purchases,
        Payments,
        Expenses,
        Manual,
        OpeningBalance,
        ClosingBalance,
        StockAdjustment,
        Refund
    }

    /// <summary>
    /// The state of a journal entry.
    /// </summary>
    public enum JournalStatus
    {
        Draft,
        Posted,
        Void
    }
}
