using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Sales;

/// <summary>
/// Sales totals for one day, together with the invoice lines they were built from.
/// </summary>
public sealed record DailySalesSummary(
    DateOnly Date,
    int InvoiceCount,
    Money GrossSales,
    Money Discounts,
    Money Tax,
    Money NetSales,
    Money CashTotal,
    Money CardTotal,
    Money BankTotal,
    Money CreditTotal,
    IReadOnlyList<DailySalesLine> Invoices);
