/*
 * A soft-deletable customer with a CurrentBalance and a LoyaltyPoints count; Phone is an optional
 * PhoneNumber value, and new customers start active.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Parties;

public class Customer : SoftDeletableEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public PhoneNumber? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public Money CurrentBalance { get; set; }
    public int LoyaltyPoints { get; set; }
    public bool IsActive { get; set; } = true;
}
