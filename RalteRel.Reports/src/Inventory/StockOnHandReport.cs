using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Inventory;

/// <summary>
/// One row of the stock-on-hand report: code, item, quantity, unit cost,
/// total value, status.
/// </summary>
public sealed record StockOnHandRow(
    string Code,
    string NameAr,
    string Category,
    string Unit,
    decimal Quantity,
    decimal MinLevel,
    Money UnitCost,
    Money Value,
    string Status);

/// <summary>
/// Stock-on-hand report for one currency. GrandTotal and TotalItems are stored as passed in; this
/// record never recomputes them from Rows.
/// </summary>
public sealed record StockOnHandReport(
    string Currency,
    IReadOnlyList<StockOnHandRow> Rows,
    Money GrandTotal,
    int TotalItems);
