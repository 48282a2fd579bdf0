using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared;

namespace RalteRel.Reports.Sales;

/// <summary>Данные одной строки отчёта «Дневные продажи».</summary>
public sealed record DailySalesLine(
    string InvoiceNumber,
    DateTime InvoiceDate,
    string CustomerName,
    int LineCount,
    Money Total,
    string PaymentSummary);

/// <summary>Строка отчёта «Топ товаров».</summary>
public sealed record TopProductRow(
    int Rank,
    string Code,
    string NameAr,
    decimal Quantity,
    Money Revenue,
    Money Cogs,
    Money Margin,
    decimal MarginPercent);

/// <summary>Строка отчёта «По кассирам».</summary>
public sealed record CashierRow(
    Guid CashierId,
    string CashierName,
    int InvoiceCount,
    Money Total,
    Money Cash,
    Money NonCash);
