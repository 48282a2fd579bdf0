/*
 * Defines the direction of a cash movement and the kinds of origin a cash entry can record.
 */
namespace RalteRel.Shared.Enums
{
    public enum CashDirection { In, Out }

    public enum CashSource
    {
        Sale,
        Refund,
        Customer,
        Supplier,
        Expense,
        Manual,
        OpeningBalance,
        ClosingBalance,
        BankTransfer
    }
}
