using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Reports.Parties;

/// <summary>سطر الأكثر شراءً من الزبائن.</summary>
public sealed record TopCustomerRow(
    int Rank,
    string Code,
    string NameAr,
    int InvoiceCount,
    Money Total,
    DateTime? LastPurchase);

/// <summary>سطر تصنيف الأعمار.</summary>
public sealed record AgingBucket(string Label, Money Total, int Count);

/// <summary>سطر تقرير الأعمار (زبون واحد مع شريحته).</summary>
public sealed record AgingRow(
    string Code,
    string NameAr,
    Money CurrentBalance,
    DateTime? LastActivity,
    string Bucket);

/// <summary>حاوية تقرير الأعمار مع شرائحه ومجاميعه.</summary>
public sealed record AgingReport(
    string Currency,
    IReadOnlyList<AgingRow> Rows,
    IReadOnlyList<AgingBucket> Buckets,
    Money GrandTotal);
