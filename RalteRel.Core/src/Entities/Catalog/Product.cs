/*
 * A soft-deletable catalog product with cost and sale prices, a category, a base unit and
 * name-value Properties, an empty list on new products; new products start active.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Core.Entities.Catalog;

public class Product : SoftDeletableEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public Barcode? Barcode { get; set; }
    public Guid CategoryId { get; set; }
    /// <summary>
    /// Category and BaseUnit are null unless loaded or set; CategoryId and BaseUnitId are
    /// non-nullable.
    /// </summary>
    public Category? Category { get; set; }
    public Guid BaseUnitId { get; set; }
    public UnitOfMeasure? BaseUnit { get; set; }
    public Money CostPrice { get; set; }
    public Money SalePrice { get; set; }
    public decimal MinStockLevel { get; set; }
    public string? Description { get; set; }
    public string? ImagePath { get; set; }
    public bool IsActive { get; set; } = true;
    public ICollection<ProductProperty> Properties { get; set; } = new List<ProductProperty>();
}
