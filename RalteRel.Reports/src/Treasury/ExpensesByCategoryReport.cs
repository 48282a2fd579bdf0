using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Treasury;

/// <summary>صف تجميعي لمصروفات التصنيف في فترة زمنية.</summary>
public sealed record ExpenseByCategoryRow(
    string Category,
    int Count,
    Money Total,
    decimal SharePercent);

/// <summary>النتيجة الكاملة لتقرير المصروفات بحسب التصنيف.</summary>
public sealed record ExpensesByCategoryReport(
    DateRange Range,
    string Currency,
    IReadOnlyList<ExpenseByCategoryRow> Rows,
    Money GrandTotal);
