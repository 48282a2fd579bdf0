/*
 * Records move customer data through the customer use cases: a paged search filter, list rows, a
 * detail view and a creation request, with amounts typed as Money.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Parties;

/// DTOs for the customer-management UseCases. Records keep them small,
/// equality-friendly, and trivially serializable if the API layer needs to.
public sealed record CustomerSearchQuery(
    string? Text = null,
    bool DebtorsOnly = false,
    bool CreditorsOnly = false,
    bool IncludeInactive = false,
    int Page = 1,
    int PageSize = 50,
    bool InactiveOnly = false);

/// <summary>
/// One search result row; it lacks the address, notes and invoice count that the detail view
/// carries.
/// </summary>
public sealed record CustomerListItem(
    Guid Id,
    string Code,
    string NameAr,
    string? Phone,
    Money CurrentBalance,
    int LoyaltyPoints,
    DateTime? LastInvoiceAt,
    Money TotalPurchases,
    bool IsActive);

/// <summary>
/// Full view of one customer; adds Address, Notes and InvoiceCount to the list row fields.
/// </summary>
public sealed record CustomerDetail(
    Guid Id,
    string Code,
    string NameAr,
    string? Phone,
    string? Address,
    string? Notes,
    Money CurrentBalance,
    int LoyaltyPoints,
    Money TotalPurchases,
    int InvoiceCount,
    DateTime? LastInvoiceAt,
    bool IsActive);

/// <summary>
/// Holds no Id, balance, loyalty or activity fields, only caller-entered text.
/// </summary>
public sealed record CreateCustomerRequest(
    string Code,
    string NameAr,
    string? Phone,
    string? Address,
    string? Notes);
