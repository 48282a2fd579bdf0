/*
 * A node of the chart of accounts: ParentId and Parent link it to a parent account and are
 * nullable for accounts without one; new accounts start active, non-system and in EGP.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Accounting;

/// <summary>An account of the chart of accounts.</summary>
public class Account : BaseEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public AccountType AccountType { get; set; }
    public bool IsHeader { get; set; }
    public bool IsControlAccount { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public string CurrencyCode { get; set; } = "EGP";
    public Money OpeningBalance { get; set; }
    public int Level { get; set; }
    public Guid? ParentId { get; set; }
    public Account? Parent { get; set; }
}
