/*
 * Immutable records carrying an income statement for a date range and currency: IncomeLine rows
 * fill the revenue, contra-revenue and expense lists, alongside stored subtotals.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting.Reports;

public sealed record IncomeLine(string Code, string NameAr, Money Amount);

public sealed record IncomeStatement(
    DateRange Range,
    string Currency,
    IReadOnlyList<IncomeLine> Revenues,
    IReadOnlyList<IncomeLine> ContraRevenues,
    Money NetSales,
    IReadOnlyList<IncomeLine> Expenses,
    Money Cogs,
    Money GrossProfit,
    Money OperatingExpenses,
    Money NetIncome);
