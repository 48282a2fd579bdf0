/*
 * One name-value attribute of a product, linked by ProductId.
 */
namespace RalteRel.Core.Entities.Catalog;

public class ProductProperty : BaseEntity
{
    public Guid ProductId { get; set; }
    public string PropertyName { get; set; } = "";
    public string PropertyValue { get; set; } = "";
}
