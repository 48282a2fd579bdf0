using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Dashboard;

/// <summary>KPI with comparison vs. previous period.</summary>
public sealed record SalesKpi(
    Money Total,
    int InvoiceCount,
    int CustomerCount,
    Money? PreviousTotal,
    decimal? PercentChange);

/// <summary>Generic current-vs-previous pair.</summary>
public sealed record KpiPair(Money Current, Money Previous, decimal? PercentChange);

/// <summary>Top product snapshot.</summary>
public sealed record TopProductSnapshot(string Code, string NameAr, decimal Quantity, Money Revenue);

/// <summary>Low-stock product snapshot.</summary>
public sealed record LowStockSnapshot(string Code, string NameAr, decimal Quantity, decimal MinLevel);

/// <summary>Overdue receivable snapshot.</summary>
public sealed record OverdueSnapshot(string Code, string NameAr, Money Balance, int DaysOverdue);
