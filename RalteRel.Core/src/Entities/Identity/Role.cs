/*
 * A role whose permissions are the RolePermission links in RolePermissions, an empty list on new
 * roles.
 */
namespace RalteRel.Core.Entities.Identity;

public class Role : BaseEntity
{
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string? Description { get; set; }
    public bool IsSystem { get; set; }
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
