namespace RalteRel.Core.Entities.Identity;

/// <summary>Links a role to a permission; removed rows are deleted for real so a link can be re-added.</summary>
public class RolePermission : BaseEntity
{
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public Guid PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
}
