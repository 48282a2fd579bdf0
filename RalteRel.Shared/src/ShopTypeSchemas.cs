/*
 * Supplies each shop kind with an ordered list of product attribute definitions, each holding a
 * key, an Arabic label, an input kind and, for dropdowns, the allowed options. For looks the kind
 * up in the static Map and falls back to the shared Empty list when the kind has no entry, so
 * callers never receive null. Several kinds are mapped explicitly to Empty, which gives the same
 * result as leaving them out. Mobile and Electronics take their lists from
 * MobileElectronicsFields, which returns the same six fields in the same order as the
 * MobileElectronics entry.
 */
using RalteRel.Shared.Enums;

namespace RalteRel.Shared;

/// <summary>
/// Canonical per-kind attribute schemas for the dynamic product (EAV)
/// attribute builder, kept in a shared, server-legal place.
/// </summary>
public static class ShopTypeSchemas
{
    /// <summary>
    /// One attribute definition, where Key is the identifier and LabelAr the displayed text. In the
    /// shown schemas Options is filled only for Dropdown fields and left null otherwise, so code
    /// reading Options must handle null. For example, the Clothing Size field carries six options,
    /// XS through XXL, while Color has none.
    /// </summary>
    public sealed record EavField(
        string Key,
        string LabelAr,
        EavFieldKind Kind,
        IReadOnlyList<string>? Options = null);

    /// <summary>
    /// Input kinds a field can take. Number is used for grams, millilitres, months and the jewelry
    /// workmanship value, and Date for expiry dates.
    /// </summary>
    public enum EavFieldKind
    { Text, Number, Date, Dropdown }

    /// <summary>Returns the ordered EAV attribute schema for a shop kind.
    /// Kinds without a typed schema return empty (they store the generic
    /// Attributes dictionary only).</summary>
    public static IReadOnlyList<EavField> For(ShopType shopType)
        => Map.TryGetValue(shopType, out var f) ? f : Empty;

    /// <summary>
    /// Must stay declared above Map because static field initializers run in textual order. If Map
    /// came first, the entries assigned Empty would hold null and For would return null for those
    /// kinds. A single zero-length array is shared by every kind without fields.
    /// </summary>
    private static readonly IReadOnlyList<EavField> Empty = Array.Empty<EavField>();

    // Shared by the Mobile and Electronics kinds.
    private static IReadOnlyList<EavField> MobileElectronicsFields() => new[]
    {
        new EavField("Brand",         "العلامة التجارية",  EavFieldKind.Text),
        new EavField("Model",         "الموديل",            EavFieldKind.Text),
        new EavField("IMEI",          "IMEI / Serial",      EavFieldKind.Text),
        new EavField("WarrantyMonths","الضمان (شهر)",       EavFieldKind.Number),
        new EavField("Color",         "اللون",              EavFieldKind.Text),
        new EavField("Storage",       "المساحة",            EavFieldKind.Dropdown, new[]{"32GB","64GB","128GB","256GB","512GB","1TB"}),
    };

    /// <summary>
    /// Built with indexer assignments, so a kind listed twice would not throw; the later entry
    /// silently replaces the earlier one. Field order within each array is the order For returns.
    /// Tracing For(ShopType.JewelryGold): the key is found and four fields come back, Karat as a
    /// dropdown of five options, then WeightG, Workmanship and Stone. For(ShopType.Sports) finds
    /// its key and returns Empty with Count 0. Mobile and Electronics each call
    /// MobileElectronicsFields once here, so they hold two separate arrays with equal contents.
    /// </summary>
    private static readonly IReadOnlyDictionary<ShopType, IReadOnlyList<EavField>> Map
        = new Dictionary<ShopType, IReadOnlyList<EavField>>
        {
            [ShopType.Pharmacy] = new[]
            {
                new EavField("ExpiryDate",         "تاريخ الصلاحية",     EavFieldKind.Date),
                new EavField("BatchNumber",        "رقم التشغيلة",       EavFieldKind.Text),
                new EavField("Manufacturer",       "الشركة المصنّعة",    EavFieldKind.Text),
                new EavField("RequiresPrescription","يحتاج روشتة",        EavFieldKind.Dropdown, new[]{"نعم","لا"}),
            },
            [ShopType.Grocery] = new[]
            {
                new EavField("ExpiryDate","تاريخ الصلاحية", EavFieldKind.Date),
                new EavField("Brand",     "العلامة التجارية",EavFieldKind.Text),
                new EavField("WeightG",   "الوزن (جم)",      EavFieldKind.Number),
            },
            [ShopType.MobileElectronics] = new[]
            {
                new EavField("Brand",         "العلامة التجارية",  EavFieldKind.Text),
                new EavField("Model",         "الموديل",            EavFieldKind.Text),
                new EavField("IMEI",          "IMEI / Serial",      EavFieldKind.Text),
                new EavField("WarrantyMonths","الضمان (شهر)",       EavFieldKind.Number),
                new EavField("Color",         "اللون",              EavFieldKind.Text),
                new EavField("Storage",       "المساحة",            EavFieldKind.Dropdown, new[]{"32GB","64GB","128GB","256GB","512GB","1TB"}),
            },
            [ShopType.Clothing] = new[]
            {
                new EavField("Color",   "اللون",     EavFieldKind.Text),
                new EavField("Size",    "المقاس",    EavFieldKind.Dropdown, new[]{"XS","S","M","L","XL","XXL"}),
                new EavField("Season",  "الموسم",    EavFieldKind.Dropdown, new[]{"صيف","شتاء","ربيع/خريف","كل الفصول"}),
                new EavField("Material","الخامة",    EavFieldKind.Text),
            },
            [ShopType.ShoesAccessories] = new[]
            {
                new EavField("Size",     "المقاس",   EavFieldKind.Dropdown, new[]{"36","37","38","39","40","41","42","43","44","45"}),
                new EavField("Color",    "اللون",    EavFieldKind.Text),
                new EavField("Material", "الخامة",   EavFieldKind.Text),
                new EavField("Brand",    "العلامة التجارية", EavFieldKind.Text),
            },
            [ShopType.Cosmetics] = new[]
            {
                new EavField("Brand",      "العلامة التجارية", EavFieldKind.Text),
                new EavField("VolumeMl",   "الحجم (مل)",      EavFieldKind.Number),
                new EavField("ExpiryDate", "تاريخ الصلاحية",  EavFieldKind.Date),
                new EavField("Origin",     "بلد المنشأ",      EavFieldKind.Text),
            },
            [ShopType.JewelryGold] = new[]
            {
                new EavField("Karat",      "العيار",        EavFieldKind.Dropdown, new[]{"18","21","24","فضة","ذهب أبيض"}),
                new EavField("WeightG",    "الوزن (جم)",    EavFieldKind.Number),
                new EavField("Workmanship","المصنعية",      EavFieldKind.Number),
                new EavField("Stone",      "الحجر / الفص",  EavFieldKind.Text),
            },
            [ShopType.BakerySweets] = new[]
            {
                new EavField("ExpiryDate",    "تاريخ الصلاحية",EavFieldKind.Date),
                new EavField("WeightG",       "الوزن (جم)",    EavFieldKind.Number),
                new EavField("ContainsNuts",  "يحتوي مكسرات",  EavFieldKind.Dropdown, new[]{"نعم","لا"}),
            },
            [ShopType.HouseholdTools] = new[]
            {
                new EavField("Brand",         "العلامة التجارية",EavFieldKind.Text),
                new EavField("Material",      "الخامة",         EavFieldKind.Text),
                new EavField("WarrantyMonths","الضمان (شهر)",   EavFieldKind.Number),
            },
            [ShopType.AutoParts] = new[]
            {
                new EavField("PartNumber",      "رقم القطعة",      EavFieldKind.Text),
                new EavField("CompatibleModels","موديلات متوافقة", EavFieldKind.Text),
                new EavField("Brand",           "العلامة التجارية",EavFieldKind.Text),
            },
            [ShopType.Library] = new[]
            {
                new EavField("Author",   "المؤلف",  EavFieldKind.Text),
                new EavField("Publisher","الناشر",  EavFieldKind.Text),
                new EavField("ISBN",     "ISBN",    EavFieldKind.Text),
            },
            [ShopType.ToysKids] = new[]
            {
                new EavField("AgeRange", "الفئة العمرية", EavFieldKind.Dropdown, new[]{"٠-٢ سنة","٣-٥ سنوات","٦-٨ سنوات","٩-١٢ سنة","+١٢"}),
                new EavField("Brand",    "العلامة التجارية",EavFieldKind.Text),
                new EavField("Material", "الخامة",        EavFieldKind.Text),
            },

            [ShopType.Mobile]      = MobileElectronicsFields(),
            [ShopType.Electronics] = MobileElectronicsFields(),

            // Generic Attributes dictionary only.
            [ShopType.Sports]      = Empty,
            [ShopType.Office]      = Empty,
            [ShopType.Wholesale]   = Empty,
            [ShopType.General]     = Empty,
        };
}
