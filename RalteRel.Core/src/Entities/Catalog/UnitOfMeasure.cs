/*
 * A unit with a code and two names; ConversionFactor is 1 on new units.
 */
namespace RalteRel.Core.Entities.Catalog;

public class UnitOfMeasure : BaseEntity
{
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public decimal ConversionFactor { get; set; } = 1;
}
