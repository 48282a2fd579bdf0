namespace RalteRel.Core.Entities;

/// <summary>Identity and audit stamps shared by the entities; the DbContext sets the stamps.</summary>
public abstract class BaseEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// An entity whose removal only marks it deleted: the DbContext turns a delete into
/// IsDeleted = true and hides such rows unless a query asks IgnoreQueryFilters().
/// </summary>
public abstract class SoftDeletableEntity : BaseEntity
{
    public bool IsDeleted { get; set; }
}
