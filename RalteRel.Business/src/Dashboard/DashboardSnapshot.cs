using System;
using System.Collections.Generic;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

#nullable disable
namespace RalteRel.Business.Dashboard;

/// <summary>
/// Small read-model of the sales dashboard figures that widgets can bind
/// straight to.
/// </summary>
public sealed record DashboardSnapshot(
    string Currency,
    DateTime ComputedAt,
    SalesKpi TodaySales,
    SalesKpi WeekSales,
    SalesKpi MonthSales,
    Money CashOnHand,
    int LowStockCount,
    Money? InventoryValue,
    Money OverdueReceivables,
    int OverdueReceivablesCount,
    Money OverduePayables,
    int OverduePayablesCount,
    int? OpenShiftHours,
    decimal[] SalesByHourToday,
    decimal[] SalesByDayThisWeek,
    Dictionary<PaymentMethod, decimal> SalesByMethodToday,
    IReadOnlyList<TopProductSnapshot> TopProducts,
    IReadOnlyList<LowStockSnapshot> LowStockTop,
    IReadOnlyList<OverdueSnapshot> OverdueCustomers);

/// <summary>Single banner/alert summary shown on the dashboard.</summary>
public sealed record DashboardAlert(
    string Code,
    AlertSeverity Severity,
    string Title,
    string ActionUrl);
