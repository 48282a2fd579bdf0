/*
 * A fresh row defaults to Egyptian pounds, the ar-EG locale and Cairo time. The context stores
 * TaxRate as a single decimal and ShopPhone as its E164 text.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities;

/// <summary>The shop's single settings row.</summary>
public class Settings : BaseEntity
{
    public string ShopName { get; set; } = "";
    public ShopType ShopType { get; set; }
    public string EnabledModules { get; set; } = "{}";
    public string CurrencyCode { get; set; } = "EGP";
    public PercentageRate TaxRate { get; set; }
    public DateOnly FiscalYearStart { get; set; }
    public string Locale { get; set; } = "ar-EG";
    public string Timezone { get; set; } = "Africa/Cairo";
    public string? ShopAddress { get; set; }
    public PhoneNumber? ShopPhone { get; set; }
    public string? LicenseKey { get; set; }
    public bool FirstRunCompleted { get; set; }
}
