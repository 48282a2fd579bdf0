/*
 * Immutable records that describe a supplier search and the summary row for one supplier, with
 * balance and purchase amounts held as Money.
 */
using RalteRel.Data;
using RalteRel.Core.ValueObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Business.Parties;
/// <summary>
/// With no arguments this gives page 1 of 50 rows, no text, and every flag set to false.
/// </summary>
public sealed record SupplierSearchQuery(
    string? Text = null,
    bool CreditorsOnly = false,
    bool IncludeInactive = false,
    int Page = 1,
    int PageSize = 50,
    bool InactiveOnly = false);
public sealed record SupplierListItem(
    Guid Id, string Code, string NameAr, string? Phone,
    Money CurrentBalance, DateTime? LastInvoiceAt,
    Money TotalPurchases, bool IsActive);
