/*
 * A permission identified by Code, with NameAr and optional Description.
 */
namespace RalteRel.Core.Entities.Identity;

public class Permission : BaseEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? Description { get; set; }
}
