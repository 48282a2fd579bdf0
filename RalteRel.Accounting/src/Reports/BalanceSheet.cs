/*
 * Record holding a balance sheet's asset, liability and equity groups for one date and currency.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting.Reports;

public sealed record BalanceSheet(DateOnly AsOf, string Currency, BalanceSheetGroup Assets, BalanceSheetGroup Liabilities, BalanceSheetGroup Equity, Money TotalLiabilitiesAndEquity, bool IsBalanced);
