using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Parties;

/// <summary>One supplier with its totals over confirmed purchase invoices.</summary>
public sealed record SupplierDetail(
    Guid Id, string Code, string NameAr, string? Phone, string? Address, string? BankInfo, string? Notes,
    Money CurrentBalance, Money TotalPurchases, int InvoiceCount, DateTime? LastInvoiceAt, bool IsActive);

/// <summary>A blank Code asks for the next generated one.</summary>
public sealed record CreateSupplierRequest(
    string? Code, string NameAr, string? Phone, string? Address, string? BankInfo, string? Notes);

public sealed record UpdateSupplierRequest(
    Guid Id, string Code, string NameAr, string? Phone, string? Address, string? BankInfo, string? Notes);
