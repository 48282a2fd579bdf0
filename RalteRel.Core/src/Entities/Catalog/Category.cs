/*
 * A catalog category; nullable ParentId may place it under another category, with DisplayOrder for
 * ordering.
 */
namespace RalteRel.Core.Entities.Catalog;

public class Category : BaseEntity
{
    public string Name { get; set; } = "";
    public string NameAr { get; set; } = "";
    public Guid? ParentId { get; set; }
    public string? ColorHex { get; set; }
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
}
