/*
 * A warehouse with names and an IsDefault flag, false when created.
 */
namespace RalteRel.Core.Entities.Inventory;

public class Warehouse : BaseEntity
{
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public bool IsDefault { get; set; }
}
