/*
 * A soft-deletable supplier with contact and bank details and a CurrentBalance; unlike Customer it
 * has no loyalty points, and new suppliers start active.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Parties;

public class Supplier : SoftDeletableEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public PhoneNumber? Phone { get; set; }
    public string? Address { get; set; }
    public string? BankInfo { get; set; }
    public string? Notes { get; set; }
    public Money CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;
}
